/*
 * Chooses how much to erase: one sector, one block, or everything.
 */
namespace ISPCore.FileResolver
{
	public enum EraseModeEnum
	{
		EraseSector,
		EraseBlock,
		EraseAll
	}
}
