/*
 * Contract for driving a multi-channel power supply: write-only setpoint properties hold values
 * that the command and measurement methods then send.
 */
namespace Keithly2220InteropLib
{
    public interface IKeithly2220Interop
    {
        int SetChannel { set; }
     
        double SetVoltage { set; }
        double SetCurrent { set; }
        void Reset();
        void TurnOnOutput();
        void TurnOffOutput();
        void SetOutCurrent();
        string GetOutCurrent();
        void SetOutVoltage();
        string GetOutVoltage();
        bool IsConnected();
        void SetOutIV();
        void CloseSession();
    }
}
