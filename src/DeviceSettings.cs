/*
 * Holds the shifter's adjustable values and raises PropertyChanged, with the property's name,
 * whenever a value actually changes; the plugin then updates the chart and resends the settings.
 * Strength and biting-point values are stored as integers on a 0-1000 scale and are also exposed
 * as fractions derived when read. By default every strength is 1000, the device is disabled and
 * all chart lines are shown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace User.ActiveShifter
{
    public class DeviceSettings : INotifyPropertyChanged
    {

        #region Properties

        private bool _isEnabled = false;
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetField(ref _isEnabled, value);
        }

        private bool _isInverted = false;
        public bool IsInverted
        {
            get => _isInverted;
            set => SetField(ref _isInverted, value);
        }

        /// <summary>
        /// Stored on a 0-1000 scale; the fraction below is worked out again on every read.
        /// </summary>
        private int _clutchBitingPoint = 1000;
        public int ClutchBitingPoint
        {
            get => _clutchBitingPoint;
            set => SetField(ref _clutchBitingPoint, value);
        }
        /// <summary>
        /// Raises no event of its own, so listeners learn of changes through the
        /// "ClutchBitingPoint" name, as the plugin does.
        /// </summary>
        public double ClutchBitingPointFraction
        {
            get => ConvertToFraction(_clutchBitingPoint);
        }

        private int _grindingStrength = 1000;
        public int GrindingStrength
        {
            get => _grindingStrength;
            set => SetField(ref _grindingStrength, value);
        }
        public double GrindingStrengthFraction
        {
            get => ConvertToFraction(_grindingStrength);
        }

        private int _retentionStrength = 1000;
        public int RetentionStrength
        {
            get => _retentionStrength;
            set => SetField(ref _retentionStrength, value);
        }
        public double RetentionStrengthFraction
        {
            get => ConvertToFraction(_retentionStrength);
        }

        private int _unengagedRevolutionsStrength = 1000;
        public int UnengagedRevolutionsStrength
        {
            get => _unengagedRevolutionsStrength;
            set => SetField(ref _unengagedRevolutionsStrength, value);
        }
        public double UnengagedRevolutionsStrengthFraction
        {
            get => ConvertToFraction(_unengagedRevolutionsStrength);
        }

        private int _engagedRevolutionsStrength = 1000;
        public int EngagedRevolutionsStrength
        {
            get => _engagedRevolutionsStrength;
            set => SetField(ref _engagedRevolutionsStrength, value);
        }
        public double EngagedRevolutionsStrengthFraction
        {
            get => ConvertToFraction(_engagedRevolutionsStrength);
        }

        private int _springStrength = 1000;
        public int SpringStrength
        {
            get => _springStrength;
            set => SetField(ref _springStrength, value);
        }
        public double SpringStrengthFraction
        {
            get => ConvertToFraction(_springStrength);
        }

        /// <summary>
        /// The four Show flags only control chart series visibility, but changing one still raises
        /// PropertyChanged like any other property.
        /// </summary>
        private bool _showSpeedPlot = true;
        public bool ShowSpeedPlot
        {
            get => _showSpeedPlot;
            set => SetField(ref _showSpeedPlot, value);
        }

        private bool _showRpmPlot = true;
        public bool ShowRpmPlot
        {
            get => _showRpmPlot;
            set => SetField(ref _showRpmPlot, value);
        }

        private bool _showClutchPlot = true;
        public bool ShowClutchPlot
        {
            get => _showClutchPlot;
            set => SetField(ref _showClutchPlot, value);
        }

        private bool _showGearPlot = true;
        public bool ShowGearPlot
        {
            get => _showGearPlot;
            set => SetField(ref _showGearPlot, value);
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Sets the property value, typically called from the Properties setters
        /// </summary>
        /// <typeparam name="T">Property type</typeparam>
        /// <param name="field">The variable generating the underlying field</param>
        /// <param name="value">The value that is being applied in the setter</param>
        /// <param name="name">Optional member name (value will be automatically found by .NET</param>
        /// <returns>true is field value was changed, false if not</returns>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early without raising PropertyChanged, so setting the same value
            // twice causes no resend.
            if (Equals(field, value))
            {
                return false;
            }

            field = value;

            // The compiler fills in name with the calling property's name, e.g.
            // "ClutchBitingPoint". The event fires after the field is written, so handlers read
            // the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            return true;
        }

        /// <summary>
        /// Divides by resolution and then clamps: 250 gives 0.25, 1500 gives 1 and -2000 gives -1.
        /// </summary>
        private static double ConvertToFraction(double value, uint resolution = 1000)
        {
            value = value / resolution;

            // Clamp to [-1, 1] as the value area required for the device's firmware
            if (value < -1)
            {
                return -1;
            }
            else if (value > 1)
            {
                return 1;
            }

            return value;
        }

        #endregion
    }
}
