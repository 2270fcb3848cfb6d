/*
 * Drives the Commands queue directly. PackCommand wraps a payload into an encoded frame with its
 * expected reply header, timeout and Write state. AddTaskEnd seals the batch, after which nothing
 * more is queued. CompleteTask or ClearTask then drain it until TaskReady is true again.
 */
using ISPCore.Packet;
using Xunit;

public class CommandsTests
{
    [Fact]
    public void QueueRunsFirstInFirstOutAndASealedBatchRefusesMoreUntilDrained()
    {
        var commands = new Commands();
        Command erase = commands.PackCommand(Header.EraseFlash, new WPacketEraseFlash(0x1000, 2, 4096));
        Command data = commands.PackCommand(Header.FWData, new byte[] { 9 });

        Assert.Equal(Header.Ack, erase.ReadHeader);
        Assert.Equal(8000, data.CommandTimeout);
        Assert.Equal(TaskState.Write, erase.State);
        SCPUPacket.Packet sent = SCPUPacket.PacketDecode(erase.WriteData);
        Assert.Equal((byte)Header.EraseFlash, sent.Header);
        // The erase payload is three little-endian 32-bit values: 0x1000, 2 and 4096.
        Assert.Equal(new byte[] { 0, 0x10, 0, 0, 2, 0, 0, 0, 0, 0x10, 0, 0 }, sent.Data);

        commands.AddTaskEnd();
        Assert.False(commands.TaskReady);
        // While the batch is sealed, PackCommand returns null instead of queueing.
        Assert.Null(commands.PackCommand(Header.FlashID, null));

        Assert.Same(erase, commands.CurrentTask());
        commands.CompleteTask();
        Assert.Same(data, commands.CurrentTask());
        // TaskReady stays false until the last command of the sealed batch completes.
        Assert.False(commands.TaskReady);
        commands.CompleteTask();
        Assert.Null(commands.CurrentTask());
        Assert.True(commands.TaskReady);
    }

    [Fact]
    public void ClearTaskDropsASealedBatchAndUnknownHeadersAreNotPacked()
    {
        var commands = new Commands();
        commands.PackCommand(Header.FlashID, null);
        commands.AddTaskEnd();
        commands.ClearTask();

        Assert.True(commands.TaskReady);
        Assert.Null(commands.CurrentTask());
        // LockRegion is a header that PackCommand does not pack, so it returns null.
        Assert.Null(commands.PackCommand(Header.LockRegion, null));
    }

    [Fact]
    public void AnEmptyQueueCannotBeSealed()
    {
        var commands = new Commands();
        commands.AddTaskEnd();
        // Sealing an empty queue leaves TaskReady true.
        Assert.True(commands.TaskReady);
    }
}
