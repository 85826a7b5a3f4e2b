/*
 * Drives a power supply over a VISA message-based session with SCPI text commands. The constructor
 * tries each resource string in order and keeps the first USB session whose *IDN? reply has four
 * comma-separated fields and the expected manufacturer name, then puts it in remote mode. The
 * write-only properties only store channel, voltage and current as strings. Each command or query
 * method selects the stored channel with INST:NSEL and sends the stored value. IsConnected reports
 * whether the search succeeded, and command methods need that open session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Ivi.Visa;
using System.Threading;


namespace Keithly2220InteropLib
{
    public class Keithly2220Interop : IKeithly2220Interop
    {
        #region Declarations

        /// <summary>
        /// Values are kept as strings ready to insert into commands; they start empty, so a command
        /// sent before its property is set carries an empty argument.
        /// </summary>
        private string Channel;

        private string Voltage;
        private string Current;

        /// <summary>
        /// Stays null unless InitializePowerSupply finds a matching instrument.
        /// </summary>
        private IMessageBasedSession KeithlyPowerSupply;

        #endregion

        #region Properties

        public int SetChannel { set { Channel = value.ToString(); } }


        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, e.g. 1.5 is sent as "1.5" even
        /// under a locale that writes "1,5".
        /// </summary>
        public double SetVoltage { set { Voltage = value.ToString(CultureInfo.InvariantCulture); } }
        public double SetCurrent { set { Current = value.ToString(CultureInfo.InvariantCulture); } }
        private List<string> _ResourceString { get; set; }
        private bool _IsConnected { get; set; }

        #endregion

        #region Constructor



        public Keithly2220Interop(List<string> ResourceString)
        {
            _ResourceString = ResourceString;
            // Set only once the loop has connected to a supply.
            _IsConnected = false;

            Channel = string.Empty;

            Voltage = string.Empty;
            Current = string.Empty;

            InitializePowerSupply();
        }

        #endregion

        #region Public Calling functions
        public bool IsConnected()
        {
            return _IsConnected;
        }

        private void InitializePowerSupply()
        {
            foreach (var item in _ResourceString)
            {
                try
                {
                    // A failing Open is caught below, and the loop moves on to the next resource
                    // string.
                    KeithlyPowerSupply = GlobalResourceManager.Open(item) as IMessageBasedSession;
                    Thread.Sleep(50);
                }
                catch (Exception)
                {
                    KeithlyPowerSupply?.Dispose();
                    continue;
                }

                // Only USB sessions are kept; a failed cast to IMessageBasedSession also leaves
                // null here.
                if (KeithlyPowerSupply == null || KeithlyPowerSupply.HardwareInterfaceType != HardwareInterfaceType.Usb)
                {
                    KeithlyPowerSupply?.Dispose();
                    KeithlyPowerSupply = null;
                    continue;
                }

                KeithlyPowerSupply.FormattedIO.WriteLine("*IDN?");
                // The identity reply is split on commas; e.g. "A,B,C,D" gives four fields, the
                // count the check below requires.
                var InitializeCheck = KeithlyPowerSupply.RawIO.ReadString().Trim().Split(',');

                KeithlyPowerSupply.Clear();

                if (InitializeCheck.Length != 4 || !InitializeCheck[0].ToLower().Contains("keithley"))
                {
                    _IsConnected = false;
                    KeithlyPowerSupply.Dispose();
                    KeithlyPowerSupply = null;
                    continue;
                }

                // SYST:REM puts the instrument in remote mode; the break keeps the first matching
                // resource and skips the rest.
                KeithlyPowerSupply.FormattedIO.WriteLine("SYST:REM");
                KeithlyPowerSupply.FormattedIO.DiscardBuffers();
                _IsConnected = true;
                break;
            }
        }

        public void CloseSession()
        {

                // With no session, the null-conditional makes this a no-op.
                KeithlyPowerSupply?.Dispose();

        }

        private void SetAllToZero()
        {
            // Sends zero current and voltage to channels 1 and 2 in turn through SetOutIV, which
            // also switches each output on and leaves the fields at channel 2 and 0.0.
            Channel = "1";
            Current = "0.0";
            Voltage = "0.0";

            SetOutIV();

            Channel = "2";
            Current = "0.0";
            Voltage = "0.0";

            SetOutIV();
        }



        public void RecallSetup(string filename)
        {
            // The file name is wrapped in double quotes inside the command.
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("RECALL:SETUP \"{0}\" ", filename));
        }
        public void Reset()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine("*RST");
        }

        public void TurnOnOutput()
        {
            // Later commands act on whichever channel is selected, so each method selects it
            // first.
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("OUTP {0}", 1));
        }

        public void TurnOffOutput()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("OUTP {0}", 0));
        }



        public void SetOutCurrent()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            Thread.Sleep(20);
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("CURR {0}", Current));
        }

        public void SetOutIV()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            Thread.Sleep(20);
            // The current limit is sent before the voltage, then the output is switched on with
            // OUTP 1.
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("CURR {0}", Current));
            Thread.Sleep(20);
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("VOLT {0}", Voltage));
            Thread.Sleep(20);
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("OUTP {0}", 1));
        }





        public string GetOutCurrent()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            Thread.Sleep(20);
            KeithlyPowerSupply.FormattedIO.WriteLine("MEAS:CURR?");
            Thread.Sleep(20);
            // The reply is returned as text with trailing carriage returns trimmed, not parsed
            // into a number.
            return KeithlyPowerSupply.FormattedIO.ReadLine().Trim('\r');
        }


        public void SetOutVoltage()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            Thread.Sleep(20);
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("VOLT {0}", Voltage));
        }

        public string GetOutVoltage()
        {
            KeithlyPowerSupply.FormattedIO.WriteLine(string.Format("INST:NSEL {0}", Channel));
            Thread.Sleep(20);
            KeithlyPowerSupply.FormattedIO.WriteLine("MEAS:VOLT?");
            Thread.Sleep(20);
            return KeithlyPowerSupply.FormattedIO.ReadLine().Trim('\r');
        }

        #endregion


    }



}
