/*
 * Command-line demo that connects to the first power supply found among the given addresses,
 * programs one channel's voltage and current limit, prints the readback, turns the output off,
 * prints again and closes the session.
 */
using System;
using System.Globalization;
using System.Linq;
using Keithly2220InteropLib;

// Arguments: channel, voltage, current limit, then one or more resource addresses.
var powerSupply = new Keithly2220Interop(args.Skip(3).ToList());
Console.WriteLine("Connected: " + powerSupply.IsConnected());
if (powerSupply.IsConnected())
{
    powerSupply.SetChannel = int.Parse(args[0]);
    // With the invariant culture, a value such as 1.5 must be typed with a dot on every machine,
    // whatever its locale.
    powerSupply.SetVoltage = double.Parse(args[1], CultureInfo.InvariantCulture);
    powerSupply.SetCurrent = double.Parse(args[2], CultureInfo.InvariantCulture);
    powerSupply.SetOutIV();
    Console.WriteLine(powerSupply.GetOutVoltage() + " V, " + powerSupply.GetOutCurrent() + " A");
    powerSupply.TurnOffOutput();
    Console.WriteLine("Output off: " + powerSupply.GetOutVoltage() + " V");
    powerSupply.CloseSession();
}
