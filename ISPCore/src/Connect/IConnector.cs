/*
 * Contract for a device link: Connect takes an untyped device object, SendCommand sends a Header
 * with an untyped payload and returns a Command, and Event carries connector notifications to a
 * ConnectorHandler.
 */
using ISPCore.Chip;
using ISPCore.FileResolver;
using ISPCore.Packet;

namespace ISPCore.Connect
{
	public interface IConnector
	{
		bool IsConnected { get; set; }

		bool CanSendCommand { get; }

		ChipProperty ConnectedChip { get; }

		bool IsUserBootConnection { get; set; }

		ConnectorHandler Event { get; set; }

		bool IsSelected { get; set; }

		void Connect(object device);

		void Disconnect();

		void Disconnect(string reason);

		void SendReady();

		Command SendCommand(Header header, object cmdobj);

		Command SendCommand(Header header, object cmdobj, int timeout);

		void ClearCommand();
	}
}
