namespace DalleVex.TEDS
{
    /// <summary>
    ///     Contains TEDS mic userdata and model (measurement platform)
    /// </summary>
    public class SysCheckUserData
    {
        public string userData;
        /// <summary>
        /// Used only by DT variations.
        /// </summary>
        public int selectorByteIndex;  // DT Variations only
        public int selectorBitIndex;    // DT Variations only
        public string model;
    }
}
