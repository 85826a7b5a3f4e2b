// Stand-in for the instrument: a simulated two-channel power supply, each output driving a fixed
// 10 ohm load.
using System;
using System.Globalization;
using System.IO;

namespace Ivi.Visa
{
    public class SimulatedPowerSupply
    {
        private const double LoadOhms = 10;
        private readonly string Identity;
        private readonly double[] Voltage = new double[2];
        private readonly double[] Current = new double[2];
        private readonly bool[] Output = new bool[2];
        private int Selected;

        public SimulatedPowerSupply(string identity) { Identity = identity; }

        /// <summary>
        /// Carries out one command and returns its reply, or null when it has none.
        /// </summary>
        public string Execute(string command)
        {
            var parts = command.Trim().Split(new[] { ' ' }, 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            // Unknown commands and bad arguments are silently dropped. A SCPI instrument would
            // record them in its error queue.
            switch (parts[0].ToUpperInvariant())
            {
                case "*IDN?":
                    return Identity;
                case "INST:NSEL":
                    if (argument == "1" || argument == "2") Selected = int.Parse(argument) - 1;
                    break;
                case "VOLT":
                    Set(Voltage, argument);
                    break;
                case "CURR":
                    Set(Current, argument);
                    break;
                case "OUTP":
                    if (argument == "1" || argument == "0") Output[Selected] = argument == "1";
                    break;
                case "*RST":
                    Array.Clear(Voltage, 0, 2);
                    Array.Clear(Current, 0, 2);
                    Array.Clear(Output, 0, 2);
                    Selected = 0;
                    break;
                case "MEAS:VOLT?":
                    return (Amps() * LoadOhms).ToString("F3", CultureInfo.InvariantCulture);
                case "MEAS:CURR?":
                    return Amps().ToString("F3", CultureInfo.InvariantCulture);
                case "RECALL:SETUP":
                    foreach (var line in File.ReadAllLines(argument.Trim('"'))) Execute(line);
                    break;
            }
            return null;
        }

        private void Set(double[] setting, string argument)
        {
            if (double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) setting[Selected] = value;
        }

        // Constant voltage until the load would draw more than the limit, then constant current.
        private double Amps()
        {
            return Output[Selected] ? Math.Min(Voltage[Selected] / LoadOhms, Current[Selected]) : 0;
        }
    }
}
