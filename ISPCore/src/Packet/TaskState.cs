/*
 * Two-valued direction flag: a task either writes or reads.
 */
namespace ISPCore.Packet
{
	public enum TaskState
	{
		Write,
		Read
	}
}
