/*
 * Stand-in for the shifter (a device is not rebuilt). It opens the device end of the serial line,
 * given as its argument or in SHIFTER_DEVICE, answers the identify request with the shifter's name
 * and prints every other line it receives, until it is stopped.
 */
using System;
using System.IO.Ports;

var port = new SerialPort(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SHIFTER_DEVICE"), 115200) { NewLine = "\n" };
port.Open();
Console.WriteLine($"Shifter: listening on {port.PortName}");
while (true)
{
    string line = port.ReadLine().Trim();
    if (line == "IDENTIFY")
    {
        port.WriteLine("TORROFEN H-Pattern Active Shifter");
        Console.WriteLine("Shifter: identified itself");
    }
    else
    {
        Console.WriteLine($"Shifter: {line}");
    }
}
