/*
 * Carries a connector event's reason, state and sender. Constructing it at once starts the handler
 * on a thread-pool thread with Task.Run; with a null handler that task faults and nothing is told.
 */
namespace ISPCore.Connect
{
    using System;
    using System.Threading.Tasks;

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
            Task.Run(() => handler(this));
        }
    }
}
