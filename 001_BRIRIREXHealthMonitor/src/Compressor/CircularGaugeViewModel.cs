using System;

namespace BRIRIREX.HealthMonitor.Compressor
{
    public class CircularGaugeViewModel : Core.ViewModelBase
    {
        /// <summary>
        /// Range is assigned before NeedleValue in this initializer, so 40 is clamped against the 0
        /// to 100 range built here rather than against the default range.
        /// </summary>
        public static CircularGaugeViewModel DesignInstance { get; } = 
            new() 
            {
                Range = CircularGaugeRange.FromOperatingRange(
                    new OperatingRange()
                    {
                        Minimum = 0,
                        Maximum = 100,
                        LowError = 10,
                        LowWarning = 30,
                        HighWarning = 70,
                        HighError = 90
                    }),
                NeedleValue = 40
            };

        private CircularGaugeRange _range = new CircularGaugeRange(0, 0, 0, 0, 0, 100);
        /// <summary>
        /// Gets or sets the value range and error thresholds for a circular gauge display.
        /// </summary>
        public CircularGaugeRange Range
        {
            get
            {
                return _range;
            }

            set
            {
                SetProperty(ref _range, value);
            }
        }

        private double _needleValue = 0;

        /// <summary>
        /// Gets or sets the value of the gauge needle, constrained to the gauge's range.
        /// </summary>
        /// <remarks>Setting this property updates the gauge display accordingly. If the value is outside the defined range, it is automatically clamped to
        /// the minimum or maximum value of the range.</remarks>
        public double NeedleValue
        {
            get => _needleValue;
            // Clamping happens only when the needle is set. With Min 0 and Max 100, 140 is stored
            // as 100 and -5 as 0. Changing Range later does not re-clamp the stored value, and NaN
            // fails both comparisons, so it is stored as is.
            set => SetProperty(ref _needleValue,
                value > Range.Max ? Range.Max : value < Range.Min ? Range.Min : value);
        }

        /// <summary>
        /// Initializes a new instance of the CircularGaugeViewModel class with default values for the gauge range and
        /// needle.
        /// </summary>
        public CircularGaugeViewModel()
        { }
    }
}
