/*
 * Values are fixed explicitly; Storage's constructor chooses its defaults from them.
 */
namespace ISPCore.Chip
{
    public enum StorageType
    {
        SRAM = 0,
        SDRAM = 1,
        Flash = 2,
        EFlash = 3
    }
}
