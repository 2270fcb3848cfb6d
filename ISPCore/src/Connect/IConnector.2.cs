/*
 * Contract for one chip link: callers assign Event for notifications, Connect with an untyped
 * device object, and send commands tagged by a Header, each yielding a Command.
 */
using ISPCore.Packet;

namespace ISPCore.Connect
{
    public interface IConnector
    {
        string ChipIndexName { get; }

        ConnectorHandler Event { get; set; }

        bool IsSelected { get; set; }

        bool IsChipConnected { get; set; }

        bool IsConnected { get; set; }

        void Connect(object device);

        void Disconnect();

        bool CanSendCommand { get; }

        void SendReady();

        Command SendCommand(Header header, object cmdobj);

        void ClearCommand();
        void AutoConnectChip(string devicename);
    }
}
