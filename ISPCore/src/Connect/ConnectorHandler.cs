/*
 * Declares ConnectorHandler, the type of IConnector.Event, which receives one ConnectorArgs.
 */
using ISPCore.Packet;

namespace ISPCore.Connect
{
	public delegate void ConnectorHandler(ConnectorArgs e);
}
