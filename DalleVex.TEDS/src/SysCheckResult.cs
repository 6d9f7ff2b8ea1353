/*
 * Holds one SysCheck outcome as public fields that callers fill directly. Numeric values start as
 * NaN, so an unset reading stays distinct from zero. The exceptions are Vf, which starts at 3.8,
 * and Pid, which starts at 0; Code starts as Unknown.
 */
namespace DalleVex.TEDS
{
    /// <summary>
    ///     Summary of results from a SysCheck test
    /// </summary>
    public class SysCheckResult
    {
        public TedsAcquireResult AcquireResult;
        public int Pid = 0;
        public SysCheck2.SysCheckResultCode Code = SysCheck2.SysCheckResultCode.Unknown;
        public double RF = double.NaN;
        public double RL = double.NaN;
        public double RT = double.NaN;
        public double RP = double.NaN;
        public double Vf = 3.8;
        public double Tc = double.NaN;
        public double Tc2 = double.NaN;
        public double EnvT = double.NaN;
        public double EnvP = double.NaN;
        public double EnvH = double.NaN;
        public double MeasuredFreq = double.NaN;
        public double MeasuredLevel = double.NaN;
        public double CorrectedLevel = double.NaN;
        public double Deviation = double.NaN;
    }
}
