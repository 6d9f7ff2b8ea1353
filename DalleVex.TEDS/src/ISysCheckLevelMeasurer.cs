namespace DalleVex.TEDS
{
    /// <summary>
    /// Interface for measure generator level at supplied frequency
    /// </summary>
    public interface ISysCheckLevelMeasurer
    {
        /// <summary>
        /// Get genrator level measurement for supplied generator frequency
        /// </summary>
        /// <param name="genFreq">Frequency to generate tone</param>
        /// <param name="measuredFreq">Frequency detected from generator</param>
        /// <param name="measuredLevel">RMS level detected from generator</param>
        /// <returns></returns>
        SysCheck2.SysCheckResultCode Run(double genFreq, out double measuredFreq, out double measuredLevel);
    }
}
