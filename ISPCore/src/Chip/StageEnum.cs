/*
 * Chip lifecycle stages; ChipProperty.Stage converts raw stage bytes to these.
 */
namespace ISPCore.Chip
{
    public enum StageEnum
    {
        Unknown,
        Wafer,
        Chip,
        Device,
        Secure
    }
}
