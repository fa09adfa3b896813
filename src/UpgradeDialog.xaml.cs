/*
 * Window code-behind that sizes its content through the ScaleValue dependency property and uses an
 * UpgradeDialogViewModel, given this window, as data context. Size changes recompute the scale
 * from a 200 by 250 base. Every value passes coercion that maps NaN to 1.0 and clamps to at least
 * 0.1.
 */
using System;
using System.Windows;

namespace MSP430BSL
{
    public partial class UpgradeDialog
    {
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof (double), typeof (UpgradeDialog),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        public UpgradeDialog()
        {
            InitializeComponent();

            DataContext = new UpgradeDialogViewModel(this);
        }

        /// <summary>
        /// Static coercion callback forwarding to the overridable instance method; objects of any
        /// other type get the value back unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            // ReSharper disable once UsePatternMatching
            UpgradeDialog uc = o as UpgradeDialog;
            if (uc != null)
            {
                return uc.OnCoerceScaleValue((double)value);
            }
            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o,
           DependencyPropertyChangedEventArgs e)
        {
            UpgradeDialog uc = o as UpgradeDialog;
            if (uc != null)
            { uc.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue); }
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {

        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                SetValue(ScaleValueProperty, value);
            }
        }

        private void MainGrid_SizeChanged(object sender, EventArgs e)
        {
            CalculateScale();
        }

        private void CalculateScale()
        {
            // A window 300 wide and 500 tall gives x 1.5 and y 2.0, so the scale is 1.5. A 10 by
            // 10 window gives 0.04, which is raised to 0.1.
            var yScale = ActualHeight / 250f;
            var xScale = ActualWidth / 200f;
            var value = Math.Min(xScale, yScale);
            ScaleValue = (double)OnCoerceScaleValue(this, value);
        }
    }
}
