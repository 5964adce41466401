/*
 * Holds the user's persisted preferences: theme name, window position and size, last compressor
 * service hours, and Cryomech temperature units. Each setter compares the new value with the
 * stored one and raises PropertyChanged under the property's own name only on a real change, so
 * listeners such as SettingsPageModel can write back without looping.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Styling;

namespace BRIRIREX.HealthMonitor.Settings
{
    public class UserAppSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// These defaults apply to a new object and, when System.Text.Json reads the settings file,
        /// to any property absent from it.
        /// </summary>
        private string _theme = "Default";
        private int _windowPosX = 30;
        private int _windowPosY = 30;
        private double _windowWidth = 800;
        private double _windowHeight = 600;
        private double _lastCompressorServiceHours = 0;
        private TemperatureUnits _cryomechTemperatureUnits = TemperatureUnits.Fahrenheit;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Theme
        {
            get => _theme;
            set
            {
                if (value == _theme)
                    return;
                _theme = value;
                NotifyPropertyChanged();
            }
        }

        public int WindowPosX
        {
            get => _windowPosX;
            set
            {
                if (value == _windowPosX)
                    return;
                _windowPosX = value;
                NotifyPropertyChanged();
            }
        }

        public int WindowPosY
        {
            get => _windowPosY;
            set
            {
                if (value == _windowPosY)
                    return;
                _windowPosY = value;
                NotifyPropertyChanged();
            }
        }

        public double WindowWidth
        {
            get => _windowWidth;
            set
            {
                // Doubles are compared exactly; a NaN never compares equal to itself, so assigning
                // NaN always raises a notification.
                if (value == _windowWidth)
                    return;
                _windowWidth = value;
                NotifyPropertyChanged();
            }
        }

        public double WindowHeight
        {
            get => _windowHeight;
            set
            {
                if (value == _windowHeight)
                    return;
                _windowHeight = value;
                NotifyPropertyChanged();
            }
        }

        public double LastCompressorServiceHours
        {
            get => _lastCompressorServiceHours;
            set
            {
                if (value == _lastCompressorServiceHours)
                    return;
                _lastCompressorServiceHours = value;
                NotifyPropertyChanged();
            }
        }

        public TemperatureUnits CryomechTemperatureUnits
        {
            get => _cryomechTemperatureUnits;
            set
            {
                if (value == _cryomechTemperatureUnits)
                    return;
                _cryomechTemperatureUnits = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, such as "WindowWidth" from that
        /// setter; with no subscribers nothing is raised.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
