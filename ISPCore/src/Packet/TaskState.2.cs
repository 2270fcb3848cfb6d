/*
 * Two states, Write and Read; Write is zero, the default value.
 */
namespace ISPCore.Packet
{
    public enum TaskState
    {
        Write,
        Read
    }
}
