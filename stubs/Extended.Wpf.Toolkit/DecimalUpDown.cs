// Stand-in for the Extended.Wpf.Toolkit package, which no registry here serves: a text box for a
// decimal value with up and down buttons that step it by Increment within Minimum..Maximum.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DecimalUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value),
            typeof(decimal?), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((DecimalUpDown)d).ShowValue(), CoerceToRange));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(nameof(Increment),
            typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(1m));

        /// <summary>
        /// Minimum and Maximum default to null here, which means no bound and no coercion, whereas
        /// the toolkit's DecimalUpDown defaults them to decimal.MinValue and decimal.MaxValue.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum),
            typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum),
            typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(null, OnRangeChanged));

        private readonly TextBox _textBox = new TextBox { MinWidth = 40, VerticalContentAlignment = VerticalAlignment.Center };

        public decimal? Value
        {
            get => (decimal?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public decimal? Increment
        {
            get => (decimal?)GetValue(IncrementProperty);
            set => SetValue(IncrementProperty, value);
        }

        /// <summary>
        /// Null: no lower bound.
        /// </summary>
        public decimal? Minimum
        {
            get => (decimal?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// Null: no upper bound.
        /// </summary>
        public decimal? Maximum
        {
            get => (decimal?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public DecimalUpDown()
        {
            var up = new RepeatButton { Content = "▲", FontSize = 7 };
            var down = new RepeatButton { Content = "▼", FontSize = 7 };
            up.Click += (sender, e) => Value = (Value ?? 0) + (Increment ?? 0);
            down.Click += (sender, e) => Value = (Value ?? 0) - (Increment ?? 0);
            _textBox.LostFocus += (sender, e) => Commit();
            _textBox.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter) Commit();
            };

            var buttons = new UniformGrid { Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            DockPanel.SetDock(buttons, Dock.Right);
            var panel = new DockPanel();
            panel.Children.Add(buttons);
            panel.Children.Add(_textBox);
            Content = panel;
        }

        /// <summary>
        /// Text that is no number leaves the value as it was.
        /// </summary>
        private void Commit()
        {
            if (decimal.TryParse(_textBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
            {
                Value = value;
            }
            ShowValue();
        }

        private void ShowValue()
        {
            _textBox.Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static object CoerceToRange(DependencyObject d, object baseValue)
        {
            var upDown = (DecimalUpDown)d;
            if (!(baseValue is decimal value)) return baseValue;
            if (upDown.Minimum is decimal minimum && value < minimum) return minimum;
            if (upDown.Maximum is decimal maximum && value > maximum) return maximum;
            return value;
        }
    }
}
