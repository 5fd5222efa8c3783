using System;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Runtime.CompilerServices;

namespace ZendaNia.BaseClasses
{
    public class HandoverChannel : NotificationProvider
    {
        // Private fields storing current values and settings
        double _attenuation;
        int _group;
        int _channel;

        // Computed property representing the maximum value
        public double MaxValue
        {
            get
            {
                // Fixed at 95, the same as the default StopValue set in the constructor.
                return 95;
            }
        }

        // Property for getting and setting odometer channel
        public int Channel
        {
            get { return _channel; }
            set
            { _channel = value; OnPropertyChanged(); }
        }

        // Property for getting and setting odometer group
        public int Group
        {
            get { return _group; }
            set
            { _group = value; OnPropertyChanged(); }
        }

        // Private fields storing current values and settings
        double _startValue;
        double _stopValue;
        double _stepValue;
        bool _isActive;
        bool _isBackwardDirection;
        bool _isStartAndStopSwaped;
        int _currentRunNumber;

        // Property for getting and setting current calibration RUN number
        public int CurrentRunNumber
        {
            get { return _currentRunNumber; }
            set
            { _currentRunNumber = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Clamped to the range between StartValue and StopValue, whichever order they are in. With
        /// Start 10 and Stop 40, setting 55 stores 40 and setting 3 stores 10.
        /// </summary>
        public double Attenuation
        {
            get { return _attenuation; }
            set
            {
                // Minimum and Maximum are read on every set, so the clamp follows the current
                // start and stop values.
                if (value < Minimum)
                {
                    _attenuation = Minimum;
                }
                else if (value > Maximum)
                {
                    _attenuation = Maximum;
                }
                else
                {
                    _attenuation = value;
                }
                OnPropertyChanged();
            }
        }

        // Property for getting and setting calibration start value
        public double StartValue
        {
            get { return _startValue; }
            set
            {
                _startValue = value;
                // IsStartAndStopSwaped is true when the new start is above StopValue and false
                // when it is at or below it.
                if (value > StopValue)
                {
                    IsStartAndStopSwaped = true;
                }
                else
                {
                    IsStartAndStopSwaped = false;
                }
                // Raises Attenuation up to the new start when it is below it, which goes through
                // the clamp setter.
                if(Attenuation<value)
                {
                    Attenuation = value;
                }
                OnPropertyChanged();
                // Minimum, Maximum and Attenuation depend on this value, so bound views are told
                // to refresh them too.
                OnPropertyChanged("Minimum");
                OnPropertyChanged("Maximum");
                OnPropertyChanged("Attenuation");
                OnPropertyChanged("IsStartAndStopSwaped");
            }
        }

        // Property for getting and setting calibration stop value
        public double StopValue
        {
            get { return _stopValue; }
            set
            {
                _stopValue = value;

                // The same rule as in StartValue: true when StartValue is above the new stop value.
                if (value < StartValue)
                {
                    IsStartAndStopSwaped = true;
                }
                else
                {
                    IsStartAndStopSwaped = false;
                }
                // Goes through the clamp setter again, so Attenuation stays within the new range.
                Attenuation = _attenuation;
                OnPropertyChanged();
                OnPropertyChanged("Minimum");
                OnPropertyChanged("Maximum");
                OnPropertyChanged("Attenuation");
                OnPropertyChanged("IsStartAndStopSwaped");
            }
        }

        // Computed property representing the minimum value of Start and Stop
        public double Minimum
        {
            get
            {
                return Math.Min(StartValue, StopValue);
            }
        }

        // Computed property representing the maximum value of Start and Stop
        public double Maximum
        {
            get
            {
                return Math.Max(StartValue, StopValue);
            }
        }

        // Property for getting and setting the step value
        public double StepValue
        {
            get { return _stepValue; }
            set
            {
                _stepValue = value;
                OnPropertyChanged();
            }
        }

        // Property for getting and setting whether this calibration channel is active
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                OnPropertyChanged();
            }
        }

        // Property for getting and setting the direction of the measurement scan
        public bool IsBackwardDirection
        {
            get { return _isBackwardDirection; }
            set
            {
                _isBackwardDirection = value;
                OnPropertyChanged();
            }
        }

        // Property for getting and setting whether Start and Stop were swapped 
        public bool IsStartAndStopSwaped
        {
            get { return _isStartAndStopSwaped; }
            set
            {
                _isStartAndStopSwaped = value;
                OnPropertyChanged();
            }
        }

        // Constructor, which sets default values and initializes odometer channel, group and attenuation
        public HandoverChannel(int odometerChannel, int odometerGroup, double attenuationInput)
        {
            // Start and stop must be set before Attenuation so the clamp uses the range 0 to 95.
            // An input of 120 becomes 95, and -3 becomes 0.
            StartValue = 0;
            StopValue = 95;
            StepValue = 0.25;
            IsActive = true;

            this.Group = odometerGroup;
            this.Channel = odometerChannel;
            Attenuation = attenuationInput;
                       
        }
    }
}
