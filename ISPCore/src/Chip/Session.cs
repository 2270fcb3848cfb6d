/*
 * Holds one session's chip profile, stage and raw serial numbers. The serials are stored as bytes
 * through SetChipSN and SetSN (which sets the device serial) and read back as hex strings through
 * Hex.GetString.
 */
namespace ISPCore.Chip
{
    using ISPCore.Util;

    public class Session
    {
        public ChipProperty Chip { get; set; }

        public StageEnum Stage { get; set; }

        private byte[] chipSN { get; set; }

        public string ChipSN
        {
            get
            {
                return Hex.GetString(this.chipSN);
            }
        }

        public void SetChipSN(byte[] sn)
        {
            this.chipSN = sn;
        }

        private byte[] deviceSN { get; set; }

        public string DeviceSN
        {
            get
            {
                return Hex.GetString(this.deviceSN);
            }
        }

        public void SetSN(byte[] sn)
        {
            this.deviceSN = sn;
        }
    }
}
