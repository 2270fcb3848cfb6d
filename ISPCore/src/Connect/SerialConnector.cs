/*
 * The library's serial connector (ConnectorType.SerialConnector): runs ConnectorBase over a
 * System.IO.Ports serial port. Connect opens the named port at 115200 baud, 8N1, and starts both
 * timers at a 25 ms pace; ReadThread feeds every byte the port holds into the frame parser and
 * WriteThread writes the next queued frame. The caller then queues the handshake like any other
 * command and waits for ChipConnected or Disconnected.
 */
namespace ISPCore.Connect
{
    using System.IO.Ports;
    using System.Threading;

    public class SerialConnector : ConnectorBase
    {
        private SerialPort Port;

        /// <summary>
        /// device is the port name, e.g. "/dev/ttyUSB0" or "COM3".
        /// </summary>
        public override void Connect(object device)
        {
            this.Port = new SerialPort((string)device, 115200, Parity.None, 8, StopBits.One);
            this.Port.Open();
            this.IsConnected = true;
            this.ReadTimer.Change(0, 25);
            this.WriteTimer.Change(0, 25);
            this.CreateEvent(EventReason.Connected);
        }

        protected override void ReadThread(object state)
        {
            if (this.Port == null || !this.Port.IsOpen || this.Port.BytesToRead == 0)
            {
                return;
            }
            byte[] buffer = new byte[this.Port.BytesToRead];
            int count = this.Port.Read(buffer, 0, buffer.Length);
            for (int i = 0; i < count; i++)
            {
                this.PACK.DealReadByte(buffer[i]);
            }
        }

        protected override void WriteThread(object state)
        {
            lock (WriteTimerLock)
            {
                if (this.Port == null || !this.Port.IsOpen)
                {
                    return;
                }
                byte[] frame = this.PACK.ReadyToWrite();
                if (frame.Length > 0)
                {
                    this.Port.Write(frame, 0, frame.Length);
                }
            }
        }

        /// <summary>
        /// Stops both timers and closes the port under the same locks the ticks take, so no tick
        /// touches a closed port; then the base drops buffers and queue and raises Disconnected.
        /// TaskEvent calls this from inside a tick, which already holds PacketTimerLock.
        /// </summary>
        public override void Disconnect(string reason)
        {
            lock (PacketTimerLock)
            {
                lock (WriteTimerLock)
                {
                    this.ReadTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    this.WriteTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    if (this.Port != null)
                    {
                        this.Port.Close();
                    }
                    this.IsConnected = false;
                }
            }
            base.Disconnect(reason);
        }
    }
}
