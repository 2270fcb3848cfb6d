/*
 * Picks a serial or USB link; SerialConnector is zero, the default.
 */
namespace ISPCore.Packet
{
    public enum ConnectorType
    {
        SerialConnector,
        USBConnector,
    }
}
