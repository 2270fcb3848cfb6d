/*
 * Enumerates connection stages and outcomes, with acknowledged and rejected variants for the
 * header, erase and download steps.
 */
namespace ISPCore.Connect
{
	public enum EventReason
	{
		Connecting,
		Connected,
		ChipConnected,
		Disconnected,
		HeaderAck,
		HeaderNack,
		Erasing,
		EraseAck,
		EraseNack,
		DownloadAck,
		DownloadNack,
		SetSNRange,
		SetSeed,
		Encrypted,
		ChipInfoChanged,
		ChipUpdated,
		ChipUpdateFailed,
		CryptoChecked,
		BootChecked,
		GotFlashID,
		ConnectorChanged,
		VCPCompleted
	}
}
