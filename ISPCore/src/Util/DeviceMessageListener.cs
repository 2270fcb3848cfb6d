/*
 * Signature for callbacks that receive one DeviceListenerArgs and return nothing.
 */
using System.Management;

namespace ISPCore.Util
{
    public delegate void DeviceMessageListenerHandler(DeviceListenerArgs e); 
}
