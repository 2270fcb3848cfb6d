/*
 * Argument handed to a DeviceMessageListenerHandler; it carries nothing beyond EventArgs.
 */
namespace ISPCore.Util
{
    using System;

    public class DeviceListenerArgs : EventArgs
    {
    }
}
