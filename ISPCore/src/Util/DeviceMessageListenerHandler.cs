/*
 * Callback type for listeners, each call receiving one DeviceListenerArgs instance.
 */
namespace ISPCore.Util
{
	public delegate void DeviceMessageListenerHandler(DeviceListenerArgs e);
}
