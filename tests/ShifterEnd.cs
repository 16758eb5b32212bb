using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace User.ActiveShifter.Tests
{
    /// <summary>
    /// Plays the shifter on the device end of the serial line that stubs/serial-pair.sh makes: it
    /// answers the identify request while Answers is set and keeps every other line it receives.
    /// </summary>
    public sealed class ShifterEnd : IDisposable
    {
        private readonly SerialPort _port;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public bool Answers = true;

        public ShifterEnd()
        {
            string device = Environment.GetEnvironmentVariable("SHIFTER_DEVICE")
                ?? throw new InvalidOperationException("Run the tests through stubs/serial-pair.sh");
            _port = new SerialPort(device, 115200) { NewLine = "\n" };
            _port.Open();
            _port.DiscardInBuffer();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    string line = _port.ReadLine().Trim();
                    if (line != "IDENTIFY")
                    {
                        _lines.Add(line);
                    }
                    else if (Answers)
                    {
                        _port.WriteLine("TORROFEN H-Pattern Active Shifter");
                    }
                }
            }
            catch (Exception)
            {
                // The port was closed by Dispose.
            }
        }

        /// <summary>The next line received, or null when none comes in time.</summary>
        public string Next(int milliseconds = 5000) =>
            _lines.TryTake(out string line, milliseconds) ? line : null;

        public void Dispose() => _port.Close();
    }
}
