// Stand-in for the VISA library (Ivi.Visa): only the members the driver calls. A USB address opens a
// session on a new SimulatedPowerSupply, answering as the supply for vendor 0x05E6 and as another
// maker's instrument for any other vendor; any other address throws.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ivi.Visa
{
    public enum HardwareInterfaceType { Custom, Gpib, Vxi, GpibVxi, Serial, Pxi, Tcp, Usb }

    public interface IVisaSession : IDisposable
    {
        HardwareInterfaceType HardwareInterfaceType { get; }
    }

    public interface IMessageBasedFormattedIO
    {
        void WriteLine(string line);
        string ReadLine();
        void DiscardBuffers();
    }

    public interface IMessageBasedRawIO
    {
        string ReadString();
    }

    public interface IMessageBasedSession : IVisaSession
    {
        IMessageBasedFormattedIO FormattedIO { get; }
        IMessageBasedRawIO RawIO { get; }
        void Clear();
    }

    public static class GlobalResourceManager
    {
        public static IVisaSession Open(string resourceName)
        {
            var address = Regex.Match(resourceName, @"^USB\d*::0x([0-9A-F]+)::0x([0-9A-F]+)::([^:]+)::INSTR$", RegexOptions.IgnoreCase);
            if (!address.Success) throw new InvalidOperationException("No device at " + resourceName);
            var maker = string.Equals(address.Groups[1].Value, "05E6", StringComparison.OrdinalIgnoreCase) ? "Keithley Instruments" : "Vendor 0x" + address.Groups[1].Value;
            return new UsbSession(new SimulatedPowerSupply(maker + ",Model 0x" + address.Groups[2].Value + "," + address.Groups[3].Value + ",1.0"));
        }
    }

    internal sealed class UsbSession : IMessageBasedSession, IMessageBasedFormattedIO, IMessageBasedRawIO
    {
        private readonly SimulatedPowerSupply Supply;
        private readonly Queue<string> Replies = new Queue<string>();
        private bool Disposed;

        public UsbSession(SimulatedPowerSupply supply) { Supply = supply; }

        public HardwareInterfaceType HardwareInterfaceType { get { Open(); return HardwareInterfaceType.Usb; } }
        public IMessageBasedFormattedIO FormattedIO { get { Open(); return this; } }
        public IMessageBasedRawIO RawIO { get { Open(); return this; } }

        public void WriteLine(string line)
        {
            Open();
            var reply = Supply.Execute(line);
            if (reply != null) Replies.Enqueue(reply);
        }

        public string ReadLine()
        {
            Open();
            // An empty reply queue throws System.TimeoutException at once here, whereas the
            // Ivi.Visa library waits for the session timeout and throws its own
            // IOTimeoutException.
            if (Replies.Count == 0) throw new TimeoutException("No reply from the device");
            return Replies.Dequeue();
        }

        public string ReadString()
        {
            var all = ReadLine() + "\n";
            while (Replies.Count > 0) all += Replies.Dequeue() + "\n";
            return all;
        }

        /// <summary>
        /// Here Clear only empties the queued replies, whereas the Ivi.Visa library's Clear sends a
        /// device clear to the instrument.
        /// </summary>
        public void Clear() { Open(); Replies.Clear(); }
        public void DiscardBuffers() { Clear(); }
        public void Dispose() { Disposed = true; }

        private void Open()
        {
            if (Disposed) throw new ObjectDisposedException(nameof(UsbSession));
        }
    }
}
