using System;

namespace ISPCore.Connect {
    public class ConnectorArgs:EventArgs {
        public EventReason Reason;
        /// <summary>
        /// Addition Data in Event
        /// </summary>
        public Object State;
        /// <summary>
        /// The sender that raise event
        /// </summary>
        public IConnector Sender;
        public ConnectorArgs(ConnectorHandler handler,IConnector sender, EventReason reason, Object state) {
            Reason = reason;
            State = state;
            Sender = sender;
            // The handler runs asynchronously on a thread pool thread, so subscribers may see this
            // object before the caller continues, and exceptions in the handler are not reported
            // here.
            System.Threading.Tasks.Task.Run(() => handler(this));
        }
    }
    /// <summary>
    /// Signature shared by every connector event, where the reason and state travel inside the
    /// argument.
    /// </summary>
    public delegate void ConnectorHandler(ConnectorArgs e);
}
