/*
 * Talks to the shifter over its USB serial port. Connect asks every serial port who is there and
 * keeps the first one that answers with the shifter's name, then sends it the current settings.
 * Every message is one text line of comma-separated values in the invariant culture, led by its
 * kind: SETTINGS with IsEnabled and IsInverted as 0/1 and the six fractions, TELEMETRY with speed,
 * rpm, gears, gear, clutch and throttle, where a missing value is left empty. The plugin calls in
 * from several thread-pool tasks at once, so the port is only used under a lock; without a
 * connection nothing is sent, and no failure reaches the caller.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;

namespace User.ActiveShifter
{
    public class DeviceController
    {
        private const int BaudRate = 115200;
        private const int TimeoutMilliseconds = 500;
        private const string IdentifyRequest = "IDENTIFY";

        private readonly DevicePlugin _devicePlugin;
        private readonly object _portLock = new object();
        private SerialPort _port;

        public DeviceController(DevicePlugin devicePlugin)
        {
            _devicePlugin = devicePlugin;
        }

        /// <summary>
        /// Ports that do not answer in time, or answer with another name, are closed again.
        /// </summary>
        public void Connect()
        {
            try
            {
                foreach (string portName in SerialPort.GetPortNames())
                {
                    SerialPort port = Identify(portName);
                    if (port != null)
                    {
                        lock (_portLock)
                        {
                            _port = port;
                        }

                        SimHub.Logging.Current.Info($"TORROFEN: Shifter found on {portName}");
                        SendSettings();
                        return;
                    }
                }

                SimHub.Logging.Current.Info("TORROFEN: No shifter found");
            }
            catch (Exception exception)
            {
                SimHub.Logging.Current.Info($"TORROFEN: Could not look for the shifter: {exception.Message}");
            }
        }

        private SerialPort Identify(string portName)
        {
            var port = new SerialPort(portName, BaudRate)
            {
                NewLine = "\n",
                ReadTimeout = TimeoutMilliseconds,
                WriteTimeout = TimeoutMilliseconds
            };

            try
            {
                port.Open();
                port.DiscardInBuffer();
                port.WriteLine(IdentifyRequest);
                if (port.ReadLine().Trim() == _devicePlugin.LeftMenuTitle)
                {
                    return port;
                }
            }
            catch (Exception)
            {
                // Busy, foreign or silent ports are simply not the shifter.
            }

            port.Dispose();
            return null;
        }

        public void SendSettings()
        {
            DeviceSettings settings = _devicePlugin.Settings;
            Send("SETTINGS",
                settings.IsEnabled ? 1 : 0,
                settings.IsInverted ? 1 : 0,
                settings.ClutchBitingPointFraction,
                settings.GrindingStrengthFraction,
                settings.RetentionStrengthFraction,
                settings.UnengagedRevolutionsStrengthFraction,
                settings.EngagedRevolutionsStrengthFraction,
                settings.SpringStrengthFraction);
        }

        public void SendTelemetry(DevicePlugin.TelemetrySnapshot telemetry)
        {
            Send("TELEMETRY",
                telemetry.Speed,
                telemetry.Revolutions,
                telemetry.Gears,
                telemetry.Gear,
                telemetry.Clutch,
                telemetry.Throttle);
        }

        public void Disconnect()
        {
            lock (_portLock)
            {
                Close();
            }
        }

        /// <summary>
        /// A null value becomes an empty field. A failed write means the shifter is gone, so the
        /// port is closed and the next Connect has to find it again.
        /// </summary>
        private void Send(string kind, params object[] values)
        {
            string line = kind + "," + string.Join(",", values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));
            lock (_portLock)
            {
                if (_port == null)
                {
                    return;
                }

                try
                {
                    _port.WriteLine(line);
                }
                catch (Exception exception)
                {
                    SimHub.Logging.Current.Info($"TORROFEN: Lost the shifter on {_port.PortName}: {exception.Message}");
                    Close();
                }
            }
        }

        private void Close()
        {
            try
            {
                _port?.Dispose();
            }
            catch (Exception)
            {
                // The port is dropped either way.
            }

            _port = null;
        }
    }
}
