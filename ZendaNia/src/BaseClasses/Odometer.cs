/*
 * View model for one attenuation channel. It keeps a clamped, rounded attenuation value, a step
 * size with its limits, a start/stop range, group membership and an editable channel name, and it
 * exposes commands for a view to bind. The write-only Attenuation setter funnels start, stop and
 * default values into AttenuationInput, but only while IsAttenuationUpdateEnabled is true. The
 * constructor sets MaxAttenuation and enables updates before calling Init, because Init's writes
 * are clamped against MaxAttenuation and would be ignored while updates are off.
 */
using System.Windows;

namespace ZendaNia.BaseClasses
{
    using System;
    using System.Windows.Input;
    using System.Windows.Controls;

    public class Odometer : NotificationProvider
    {
        private int _group;
        private int _currentRunNumber;
        private double _attenuationInput;
        private double _handoverAttenuation;
        private double _stepValue;
        private double _stepMinimum;
        private double _stepIncrement;
        private double _stepMaximum;
        private double _startValue;
        private double _stopValue;
        private bool _isActive;
        private bool _highlightedGroup;
        private bool _isBackwardDirection;
        private bool _isAttenuationUpdateEnabled;
        private bool _isEditingChannelName;
        private string _channelName;
        private string _channelNameEdit;

        /// <summary>
        /// Each command getter builds a new CommandHandler on every read. This one takes the
        /// TextBox as parameter: it pushes the box's pending text to its binding source, drops
        /// keyboard focus, then copies ChannelNameEdit into ChannelName and leaves edit mode; any
        /// other parameter does nothing.
        /// </summary>
        public ICommand SaveCustomChannelNameCommand
        {
            get
            {
                return new CommandHandler(param =>
                {
                    TextBox tbox = param as TextBox;

                    if (tbox != null)
                    {
                        System.Windows.Data.BindingExpression be = tbox.GetBindingExpression(TextBox.TextProperty);
                        if (be != null)
                        {
                            be.UpdateSource();
                            Keyboard.ClearFocus();
                        }

                        ChannelName = ChannelNameEdit;
                        IsEditingChannelName = false;
                    }
                });
            }
        }

        /// <summary>
        /// Only pushes the box's text to whatever its Text binding targets and clears focus; if
        /// that target is AttenuationInput, the clamping and rounding happen in that setter.
        /// </summary>
        public ICommand SetAttenuationCommand
        {
            get
            {
                return new CommandHandler(param =>
                {
                    TextBox tbox = param as TextBox;

                    if (tbox != null)
                    {
                        System.Windows.Data.BindingExpression be = tbox.GetBindingExpression(TextBox.TextProperty);
                        if (be != null)
                        {
                            be.UpdateSource();
                            Keyboard.ClearFocus();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Subtracts one step, and the AttenuationInput setter clamps the result: from 0.3 with
        /// step 1 the value becomes 0, not -0.7.
        /// </summary>
        public ICommand DecreaseAttenuationCommand
        {
            get
            {
                return new CommandHandler(param =>
                {
                    AttenuationInput -= StepValue;
                });
            }
        }

        /// <summary>
        /// Adds one step; with MaxAttenuation 60, a value of 59.5 plus a step of 1 is clamped to
        /// 60.
        /// </summary>
        public ICommand IncreaseAttenuationCommand
        {
            get
            {
                return new CommandHandler(param =>
                {
                    AttenuationInput += StepValue;
                });
            }
        }

        /// <summary>
        /// Fixed by the constructor; it is the upper bound for AttenuationInput and the stop value
        /// that Init sets.
        /// </summary>
        public double MaxAttenuation { get; }
        /// <summary>
        /// These order the start and stop values, so a range running from 30 down to 10 still
        /// yields 10 and 30. The StartValue and StopValue setters raise their notifications because
        /// these have no setters.
        /// </summary>
        public double Minimum => Math.Min(StartValue, StopValue);
        public double Maximum => Math.Max(StartValue, StopValue);
        public int Channel { get; }

        public bool IsEditingChannelName
        {
            get => _isEditingChannelName;
            set
            {
                _isEditingChannelName = value;
                OnPropertyChanged("IsEditingChannelName");
            }
        }

        public string ChannelName
        {
            get => _channelName;
            set
            {
                _channelName = value;
                OnPropertyChanged("ChannelName");
            }
        }

        public string ChannelNameEdit
        {
            get => _channelNameEdit;
            set
            {
                _channelNameEdit = value;
                OnPropertyChanged("ChannelNameEdit");
            }
        }

        public bool HighlightedGroup
        {
            get => _highlightedGroup;
            set
            {
                // Reports only real changes, so calling HighlightGroupTrue twice raises a single
                // notification.
                if (_highlightedGroup != value)
                {
                    _highlightedGroup = value;
                    OnPropertyChanged("HighlightedGroup");
                }
            }
        }

        public int Group
        {
            get => _group;
            set
            {
                _group = value;
                OnPropertyChanged("Group");
            }
        }

        public bool IsAttenuationUpdateEnabled
        {
            get => _isAttenuationUpdateEnabled;
            set
            {
                _isAttenuationUpdateEnabled = value;
                OnPropertyChanged("IsAttenuationUpdateEnabled");
                // Re-enabling re-reports AttenuationInput so views refresh to the stored value,
                // which Attenuation writes did not touch while updates were off.
                if (value)
                    OnPropertyChanged("AttenuationInput");
            }
        }

        /// <summary>
        /// This class only saves, sets and restores this flag; it stays false during Init and
        /// during HandoverStepValue.
        /// </summary>
        public bool NotifyOnUpdate { get; set; }

        public double AttenuationInput
        {
            get => _attenuationInput;
            set
            {
                // The comparison uses the unclamped value: a write equal to the stored value is
                // dropped, while a different value that clamps to the same result still reports a
                // change. Values below 0 become 0, values above MaxAttenuation become
                // MaxAttenuation, and anything else is rounded to two decimals, so 12.3456 becomes
                // 12.35.
                if (_attenuationInput != value)
                {
                    if (value < 0)
                        _attenuationInput = 0;
                    else if (value > MaxAttenuation)
                        _attenuationInput = MaxAttenuation;
                    else
                        _attenuationInput = Math.Round(value, 2);

                    OnPropertyChanged("AttenuationInput");
                }
            }
        }

        public double Attenuation
        {
            // Write-only entry for start, stop and default values; it is ignored while
            // IsAttenuationUpdateEnabled is false, and otherwise it sets AttenuationInput with
            // NotifyOnUpdate held false.
            set
            {
                if (IsAttenuationUpdateEnabled)
                {
                    var notifyOnUpdate = NotifyOnUpdate;
                    NotifyOnUpdate = false;
                    AttenuationInput = value;
                    // Restores the caller's NotifyOnUpdate, so Init's later writes stay internal.
                    NotifyOnUpdate = notifyOnUpdate;
                }
            }
        }

        public double HandoverAttenuation
        {
            get => _handoverAttenuation;
            set
            {
                _handoverAttenuation = value;
                OnPropertyChanged("HandoverAttenuation");
            }
        }

        /// <summary>
        /// Shares _stepValue with StepValue; after a write NotifyOnUpdate is true, whatever it was
        /// before.
        /// </summary>
        public double HandoverStepValue
        {
            get => _stepValue;
            set
            {
                NotifyOnUpdate = false;
                StepValue = value;
                NotifyOnUpdate = true;
            }
        }

        public double StepValue
        {
            get => _stepValue;
            set
            {
                _stepValue = value;
                OnPropertyChanged("StepValue");
                // Both names are raised because both properties read the same field.
                OnPropertyChanged("HandoverStepValue");
            }
        }

        public double StepMinimum
        {
            get => _stepMinimum;
            set
            {
                _stepMinimum = value;
                OnPropertyChanged("StepMinimum");
            }
        }

        public double StepIncrement
        {
            get => _stepIncrement;
            set
            {
                _stepIncrement = value;
                OnPropertyChanged("StepIncrement");
            }
        }

        public double StepMaximum
        {
            get => _stepMaximum;
            set
            {
                _stepMaximum = value;
                OnPropertyChanged("StepMaximum");
            }
        }

        public int CurrentRunNumber
        {
            get => _currentRunNumber;
            set
            {
                _currentRunNumber = value;
                OnPropertyChanged("CurrentRunNumber");
            }
        }

        public double StartValue
        {
            get => _startValue;
            set
            {
                _startValue = value;
                // Moving the start also moves the attenuation to it, when updates are enabled, and
                // refreshes the derived Minimum and Maximum.
                Attenuation = value;
                OnPropertyChanged("StartValue");
                OnPropertyChanged("Minimum");
                OnPropertyChanged("Maximum");
            }
        }

        public double StopValue
        {
            get => _stopValue;
            set
            {
                _stopValue = value;
                // Changing the stop resets the attenuation to the start value, not to the stop
                // value.
                Attenuation = StartValue;
                OnPropertyChanged("StopValue");
                OnPropertyChanged("Minimum");
                OnPropertyChanged("Maximum");
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                OnPropertyChanged("IsActive");
            }
        }

        public bool IsBackwardDirection
        {
            get => _isBackwardDirection;
            set
            {
                _isBackwardDirection = value;
                OnPropertyChanged("IsBackwardDirection");
            }
        }

        /// <summary>
        /// Computed on each read and never notified, so a binding to it does not refresh when start
        /// or stop change.
        /// </summary>
        public bool IsStartAndStopSwaped => StartValue > StopValue;

        public Odometer(int channel, int group, double minStep, double maxAttenuation, double defaultAttenuation, string channelName)
        {
            // StepMinimum and StepIncrement both start at minStep and StepMaximum at
            // maxAttenuation; Init then takes StepMinimum as the step.
            Channel = channel;
            Group = group;
            ChannelName = channelName;
            StepMinimum = minStep;
            StepIncrement = minStep;
            StepMaximum = maxAttenuation;
            MaxAttenuation = maxAttenuation;
            IsAttenuationUpdateEnabled = true;
            Init(defaultAttenuation);
        }

        /// <summary>
        /// Public, so it can reset the channel later. Start 0 moves the input to 0, stop
        /// MaxAttenuation moves it back to the start, the step becomes StepMinimum, and the default
        /// then passes through the clamp, so with MaxAttenuation 60 a default of 70 gives 60 and
        /// 12.3456 gives 12.35.
        /// </summary>
        public void Init(double defaultAttenuation)
        {
            NotifyOnUpdate = false;
            StartValue = 0;
            StopValue = MaxAttenuation;
            StepValue = StepMinimum;
            HandoverAttenuation = 0;
            Attenuation = defaultAttenuation;
            IsActive = true;
            NotifyOnUpdate = true;
        }

        /// <summary>
        /// Goes through the HighlightedGroup setter, so an unchanged value raises nothing.
        /// </summary>
        public void HighlightGroupTrue()
        {
            HighlightedGroup = true;
        }

        public void HighlightGroupFalse()
        {
            HighlightedGroup = false;
        }
    }
}
