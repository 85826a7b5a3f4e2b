/*
 * Unit tests drive Keithly2220Interop against the simulated VISA stub, in which each channel feeds
 * a 10 ohm load and the measured current is the smaller of voltage over 10 and the current limit.
 * The helpers Connect, SetOutIV and Measure wrap construction, programming one channel and reading
 * it back as three-decimal strings, so each expected pair is worked out from that load model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

namespace Keithly2220InteropLib.Tests
{
    public class Keithly2220InteropTests
    {
        /// <summary>
        /// Vendor 0x05E6 makes the stub answer as Keithley Instruments; the vendor in
        /// OtherInstrument gives another identity, so its session opens but the tests expect no
        /// connection.
        /// </summary>
        private const string Address = "USB0::0x05E6::0x2220::9012345::INSTR";
        private const string OtherInstrument = "USB0::0x1234::0x5678::1::INSTR";

        private static Keithly2220Interop Connect(params string[] addresses)
        {
            return new Keithly2220Interop(new List<string>(addresses));
        }

        /// <summary>
        /// Assigns channel, voltage and limit first and only then calls SetOutIV, the same order
        /// the example program uses.
        /// </summary>
        private static void SetOutIV(Keithly2220Interop powerSupply, int channel, double voltage, double current)
        {
            powerSupply.SetChannel = channel;
            powerSupply.SetVoltage = voltage;
            powerSupply.SetCurrent = current;
            powerSupply.SetOutIV();
        }

        private static (string, string) Measure(Keithly2220Interop powerSupply)
        {
            return (powerSupply.GetOutVoltage(), powerSupply.GetOutCurrent());
        }

        [Fact]
        public void ConnectsOnlyWhereASupplyAnswers()
        {
            Assert.True(Connect(Address).IsConnected());
            var powerSupply = Connect(OtherInstrument);
            Assert.False(powerSupply.IsConnected());
            // The test expects an unconnected object to throw NullReferenceException from Reset;
            // an empty address list also yields no connection.
            Assert.Throws<NullReferenceException>(() => powerSupply.Reset());
            Assert.False(Connect().IsConnected());
        }

        [Fact]
        public void ConnectsPastAFailingAddress()
        {
            // OtherInstrument opens but is passed over, the GPIB address makes the stub's Open
            // throw, and the constructor must still go on to Address.
            var powerSupply = Connect(OtherInstrument, "GPIB0::5::INSTR", Address);
            Assert.True(powerSupply.IsConnected());
            SetOutIV(powerSupply, 1, 5, 1);
            // 5 V across 10 ohm draws 0.5 A, which is under the 1 A limit, so the readings are
            // 5.000 V and 0.500 A.
            Assert.Equal(("5.000", "0.500"), Measure(powerSupply));
        }

        [Fact]
        public void SendsSetpointsInTheInvariantCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // If a setpoint reached the stub as "1,5", its invariant parse would fail and the
            // voltage would stay at 0, reading 0.000.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var powerSupply = Connect(Address);
                SetOutIV(powerSupply, 1, 1.5, 0.1);
                // 1.5 V would draw 0.15 A, so the 0.1 A limit caps it, and 0.1 A times 10 ohm
                // reads 1.000 V.
                Assert.Equal(("1.000", "0.100"), Measure(powerSupply));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SetOutIVKeepsEachChannelsValues()
        {
            var powerSupply = Connect(Address);
            SetOutIV(powerSupply, 1, 5, 1);
            SetOutIV(powerSupply, 2, 3, 0.1);
            // On channel 2, 3 V would draw 0.3 A, so the 0.1 A limit holds and the reading is
            // 1.000 V. Selecting channel 1 again must still give 5.000 V and 0.500 A, which shows
            // that setting up channel 2 left channel 1 unchanged.
            Assert.Equal(("1.000", "0.100"), Measure(powerSupply));
            powerSupply.SetChannel = 1;
            Assert.Equal(("5.000", "0.500"), Measure(powerSupply));
        }

        [Fact]
        public void SetOutVoltageAndCurrentChangeTheSelectedChannel()
        {
            var powerSupply = Connect(Address);
            SetOutIV(powerSupply, 2, 5, 1);
            powerSupply.SetVoltage = 8;
            powerSupply.SetOutVoltage();
            // 8 V under the 1 A limit from SetOutIV draws 0.8 A. The new 0.2 A limit then caps the
            // current while 8 V is kept, which reads as 2.000 V.
            Assert.Equal(("8.000", "0.800"), Measure(powerSupply));
            powerSupply.SetCurrent = 0.2;
            powerSupply.SetOutCurrent();
            Assert.Equal(("2.000", "0.200"), Measure(powerSupply));
        }

        [Fact]
        public void TurnOffOutputThenTurnOnOutput()
        {
            var powerSupply = Connect(Address);
            SetOutIV(powerSupply, 1, 5, 1);
            powerSupply.TurnOffOutput();
            // The stub measures zero while the output is off, and turning it back on restores the
            // earlier 5 V and 1 A readings.
            Assert.Equal(("0.000", "0.000"), Measure(powerSupply));
            powerSupply.TurnOnOutput();
            Assert.Equal(("5.000", "0.500"), Measure(powerSupply));
        }

        [Fact]
        public void ResetClearsTheSettings()
        {
            var powerSupply = Connect(Address);
            SetOutIV(powerSupply, 1, 5, 1);
            powerSupply.Reset();
            powerSupply.TurnOnOutput();
            // The readings stay at zero even after TurnOnOutput, so Reset must have cleared the
            // setpoints and not only switched the output off.
            Assert.Equal(("0.000", "0.000"), Measure(powerSupply));
        }

        [Fact]
        public void RecallSetupCarriesOutTheFile()
        {
            var filename = Path.GetTempFileName();
            // The stub runs each line of the file as a command: channel 2 at 4 V with a 1 A limit
            // draws 0.4 A and reads 4.000 V.
            File.WriteAllLines(filename, new[] { "INST:NSEL 2", "VOLT 4", "CURR 1", "OUTP 1" });
            var powerSupply = Connect(Address);
            powerSupply.RecallSetup(filename);
            // Measure reads the channel last chosen through SetChannel, so channel 2 is chosen
            // here because that is where the file put its setpoints.
            powerSupply.SetChannel = 2;
            Assert.Equal(("4.000", "0.400"), Measure(powerSupply));
            File.Delete(filename);
        }

        [Fact]
        public void CloseSessionEndsTheSession()
        {
            var powerSupply = Connect(Address);
            powerSupply.CloseSession();
            // The stub session marks itself disposed and throws ObjectDisposedException on every
            // later call, and the test expects that exception to reach the caller through Reset.
            Assert.Throws<ObjectDisposedException>(() => powerSupply.Reset());
        }
    }
}
