/*
 * Exposes a chip's name and its storage regions as read-only members.
 */
namespace ISPCore.Chip
{
    public interface IChip
    {
        string ChipName { get; }

        Storage[] Storages { get; }
    }
}
