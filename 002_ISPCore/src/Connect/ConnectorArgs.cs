/*
 * Carries a connector event's reason, state and sender. Constructing it at once starts the handler
 * through BeginInvoke, so a null handler throws.
 */
namespace ISPCore.Connect
{
    using System;

    public class ConnectorArgs : EventArgs
    {
        public EventReason Reason;
        public object State;
        public IConnector Sender;

        public ConnectorArgs(ConnectorHandler handler, IConnector sender, EventReason reason, object state)
        {
            this.Reason = reason;
            this.State = state;
            this.Sender = sender;
            handler.BeginInvoke(this, null, null);
        }
    }
}
