/*
 * Runs two workflows against a TEDS data module: one records reference values and the other checks
 * a new measurement against them. Each one acquires the device, rewrites the user-data text into a
 * fixed-width key layout, and stops the module timer. It then waits five seconds, asks the
 * measurer for a level at 250.0, restarts the timer and parses the refreshed user data. Values
 * pass between steps in a SysCheckResult, and the private Try helpers parse space-separated
 * key/value tokens. A finally block starts the timer again if the measurement window was left
 * early, and stops it whenever teds.IsRunning is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace DalleVex.TEDS
{
  /// <summary>
  /// Immutable bundle of ten environment and reference readings; Empty sets every one of them to
  /// NaN.
  /// </summary>
  public readonly struct SysCheckEnvValues
  {
    public SysCheckEnvValues(double temp, double pressure, double humidity, double refLevel, double refTemp, double refPressure, double refFreq, double tc, double tc2, double vf) {
      Temp = temp;
      Pressure = pressure;
      Humidity = humidity;
      RefLevel = refLevel;
      RefTemp = refTemp;
      RefPressure = refPressure;
      RefFreq = refFreq;
      Tc = tc;
      Tc2 = tc2;
      Vf = vf;
    }
    public double Temp { get; }
    public double Pressure { get; }
    public double Humidity { get; }

    public double RefLevel { get; }
    public double RefTemp { get; }
    public double RefPressure { get; }
    public double RefFreq { get; }
    public double Tc { get; }
    public double Tc2 { get; }
    public double Vf { get; }
    public static readonly SysCheckEnvValues Empty = new SysCheckEnvValues(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
  }

  public static class SysCheck2
  {
    /// <summary>
    /// Outcome codes stored in SysCheckResult.Code; ISysCheckLevelMeasurer.Run returns one of them
    /// too.
    /// </summary>
    public enum SysCheckResultCode
    {
      Success = 0,
      ScanError = 1,
      NoPid = 2,
      MissingRef = 3,
      MissingEnv = 4,
      UnableToReadFrequency = 5,
      UnableToSettle = 6,
      FailedLimits = 7,
      Unknown = 8,
    }

    /// <summary>
    /// Records reference values. After the measurement it reads Env, Tc, Tc2 and, when Pid bit 128
    /// is set, Vf, then writes RL, RF, RT and RP back through WriteRefs. Code names the first step
    /// that failed, or Success.
    /// </summary>
    public static SysCheckResult MakeSysCheckReference(ITedsDataModule teds, ISysCheckLevelMeasurer measurer) {
      var teTimer = new SysCheckOperations.TedsTimer(teds);
      var needRestart = false;
      try {
        var result = new SysCheckResult();
        teTimer.Start();
        // ETAP 1 - acquire device, read info
        result.AcquireResult = TedsAcquisition.Acquire(teds);
        // A null result, a non-success status or family 0 all count as ScanError; family is needed
        // for every later read and write.
        if (result.AcquireResult == null
            || result.AcquireResult.Status != TedsDataEventArgs.RunStatus.Success
            || result.AcquireResult.Family == 0) {
          result.Code = SysCheckResultCode.ScanError;
          return result;
        }
        // ETAP 2 - make reference values
        int family = result.AcquireResult.Family;
        var userData = TedsAcquisition.ReadUserData(teds, family);
        // need to force non-zeroed what measurement device we are using
        const string temporaryUserDataWithPid = "{: pid 000000 }";
        // Overwrites the user data with a block holding only a Pid token of six zero digits; the
        // original text stays in userData so it can be restored.
        TedsAcquisition.WriteUserData(teds, family, userData, temporaryUserDataWithPid);
        teTimer.Stop();
        teTimer.Start();
        // read pid again
        var userData2Read = TedsAcquisition.ReadUserData(teds, family);
        // The re-read text must yield a Pid token that parses as hex; otherwise the original user
        // data is written back and NoPid is returned.
        if (!TryFindRefHex(userData2Read.userData, "Pid", out result.Pid)) {
          // restore original
          TedsAcquisition.WriteUserData(teds, family, userData, userData.userData);
          result.Code = SysCheckResultCode.NoPid;
          return result;
        }
        // Bit 7 of the hex Pid decides whether a Vf field is requested and later required; for
        // example "80" parses to 128 and sets it, while "7F" parses to 127 and does not.
        var axialVibrationArgument = (result.Pid & 128) == 128;
        // write f x, rl n, rt n, rp n
        WriteFreqRefLevelEnv(teds, family, userData2Read, axialVibrationArgument);
        teTimer.Stop();
        // The timer stays stopped through the wait and the measurement; needRestart makes the
        // finally block start it again if measurer.Run fails or throws.
        needRestart = true;
        // wait 5 sec
        Thread.Sleep(5000);
        // The measurer's own result code is passed through unchanged when it isn't Success.
        var errorCodeSingleFreq = measurer.Run(250.0, out result.MeasuredFreq, out result.MeasuredLevel);
        if (errorCodeSingleFreq != SysCheckResultCode.Success) {
          result.Code = errorCodeSingleFreq;
          return result;
        }
        teTimer.Start();
        needRestart = false; // dont run restart
        // read Env
        userData2Read = TedsAcquisition.ReadUserData(teds, family);
        // The refreshed text must contain Env followed by three numbers, read as temperature,
        // pressure and humidity.
        if (!TryFindEnv(userData2Read.userData, out result.EnvT, out result.EnvP, out result.EnvH)) {
          result.Code = SysCheckResultCode.MissingEnv;
          return result;
        }
        // Tc and Tc2 are always required, and Vf only when Pid bit 128 is set, matching what
        // WriteFreqRefLevelEnv requested.
        if (!TryFindRefDouble(userData2Read.userData, "Tc", out result.Tc) ||
            !TryFindRefDouble(userData2Read.userData, "Tc2", out result.Tc2) ||
            (axialVibrationArgument && !TryFindRefDouble(userData2Read.userData, "Vf", out result.Vf))) {
          result.Code = SysCheckResultCode.MissingEnv;
          return result;
        }
        // write mic system ref
        WriteRefs(teds, result, family, userData2Read);

        teTimer.Stop();
        result.Code = SysCheckResultCode.Success;
        return result;
      }
      finally {
        if (needRestart) {
          teTimer.Start();
        }
        if (teds.IsRunning) {
          teTimer.Stop();
        }
      }
    }

    /// <summary>
    /// The reference frequency is fixed at 250.0, the same value the level was measured at.
    /// Pressure is cast to int, truncating toward zero, so 101.5 is sent as 101.
    /// </summary>
    private static void WriteRefs(ITedsDataModule teds, SysCheckResult result, int family, SysCheckUserData userData) {
      result.RF = 250.0;
      result.RL = result.MeasuredLevel;
      result.RT = result.EnvT;
      result.RP = result.EnvP;
      var cmd = SysCheckOperations.SysCheckRefValuesCommand(
        result.RL, result.RF, result.RT, (int)result.RP);
      SysCheckOperations.RunSysCheckCommand(teds, family, userData, cmd, false);
    }

    /// <summary>
    /// Writes a template block whose keys are left-aligned in fixed-width fields, e.g. "f" becomes
    /// "f " and "env" is padded to 18 characters. With supportsVf the text is 3+11+2+18+7+13+14+1 =
    /// 69 characters, 62 without; 104 is only the builder's starting capacity.
    /// </summary>
    private static void WriteFreqRefLevelEnv(ITedsDataModule teds, int family, SysCheckUserData userData, bool supportsVf) {
      const int moduleEnvStringMaxLength = 104;
      var strBuilder = new StringBuilder(moduleEnvStringMaxLength);
      strBuilder.Append("{: ");
      strBuilder.Append(string.Format("{0,-11}", "pid 000000")); //string[11]
      strBuilder.Append(string.Format("{0,-2}", "f")); //string[2]
      strBuilder.Append(string.Format("{0,-18}", "env")); //string[18]
      if (supportsVf) {
        strBuilder.Append(string.Format("{0,-7}", "vf")); //string[7]
      }
      strBuilder.Append(string.Format("{0,-13}", "tc")); //string[13]
      strBuilder.Append(string.Format("{0,-14}", "tc2")); //string[14]
      strBuilder.Append("}");
      TedsAcquisition.WriteUserData(teds, family, userData, strBuilder.ToString());
    }

    /// <summary>
    /// Checks a new 250.0 measurement against reference values already stored in the user data. It
    /// sends a pass or fail LED command and returns Success or FailedLimits.
    /// </summary>
    public static SysCheckResult RunSysCheck(ITedsDataModule teds, SysCheckAcceptanceLevel acceptanceLevel, ISysCheckLevelMeasurer measurer) {
      var teTimer = new SysCheckOperations.TedsTimer(teds);
      var needRestart = false;
      try {
        var result = new SysCheckResult();
        teTimer.Start();
        // ETAP 1 - acquire device, read info
        result.AcquireResult = TedsAcquisition.Acquire(teds);
        if (result.AcquireResult == null
            || result.AcquireResult.Status != TedsDataEventArgs.RunStatus.Success
            || result.AcquireResult.Family == 0) {
          result.Code = SysCheckResultCode.ScanError;
          return result;
        }
        // ETAP 2 - make reference values
        int family = result.AcquireResult.Family;
        var userData = TedsAcquisition.ReadUserData(teds, family);
        // Every reference key must be present and must parse, with Vf required only when Pid bit
        // 128 is set; any miss returns MissingRef before the user data is changed.
        if ( !TryFindRefHex(userData.userData, "Pid", out result.Pid) ||
             !TryFindRefDouble(userData.userData, "RL", out result.RL) ||
             !TryFindRefDouble(userData.userData, "RT", out result.RT) ||
             !TryFindRefDouble(userData.userData, "RP", out result.RP) ||
             (((result.Pid & 128) > 0) && !TryFindRefDouble(userData.userData, "Vf", out result.Vf)) ||
             !TryFindRefDouble(userData.userData, "Tc", out result.Tc) ||
             !TryFindRefDouble(userData.userData, "Tc2", out result.Tc2)) {
          result.Code = SysCheckResultCode.MissingRef;
          return result;
        }
        // example string
        //      {: pid 000000 f 250 vf 4513 env 25.1 99.6 20 rl 88.23 rt 25.3 rp 101.5 tc 1.8264150879023e-3 tc2 -5.0503532010478e-7 }
        var userDataWithoutEnv = userData.userData;
        const int envLenPlusSpaces = 18;
        // Drops the 18-character span starting at the first "env" (case-insensitive), which is the
        // width WriteFreqRefLevelEnv gives its padded env field.
        var envIndex = userDataWithoutEnv.IndexOf("env", StringComparison.CurrentCultureIgnoreCase);
        if (envIndex != -1) {
          userDataWithoutEnv = userDataWithoutEnv.Remove(envIndex, envLenPlusSpaces);
        }
        const int fLenPlusSpaces = 1 + 1;
        // Searching with the surrounding spaces avoids matching an f inside another token; Remove
        // starts one past the match, deleting "f " and keeping the leading space.
        var fIndex = userDataWithoutEnv.IndexOf(" f ", StringComparison.CurrentCultureIgnoreCase);
        if (fIndex != -1) {
          userDataWithoutEnv = userDataWithoutEnv.Remove(fIndex + 1, fLenPlusSpaces);
        }
        // add " f env"
        var pidIndexAdd = "Pid".Length + 1 + 6 + 1;
        var pidIndex = userDataWithoutEnv.IndexOf("Pid", StringComparison.Ordinal);
        userDataWithoutEnv = userDataWithoutEnv.Insert(pidIndex + pidIndexAdd, string.Format("{0,-18}", "f env")); //string[18]

        TedsAcquisition.WriteUserData(teds, family, userData, userDataWithoutEnv);
        teTimer.Stop();
        needRestart = true;
        // wait 5 sec
        Thread.Sleep(5000);
        var errorCodeSingleFreq = measurer.Run(250.0, out result.MeasuredFreq, out result.MeasuredLevel);
        if (errorCodeSingleFreq != SysCheckResultCode.Success) {
          result.Code = errorCodeSingleFreq;
          return result;
        }
        teTimer.Start();
        needRestart = false; // dont run restart
        // read Env
        userData = TedsAcquisition.ReadUserData(teds, family);
        if (!TryFindEnv(userData.userData, out result.EnvT, out result.EnvP, out result.EnvH)) {
          result.Code = SysCheckResultCode.MissingEnv;
          return result;
        }
        // Removes the quadratic temperature effect relative to the reference temperature: level −
        // ((T²·Tc2 + T·Tc) − (RT²·Tc2 + RT·Tc)). E.g. measured 94.00, T 30, RT 25, Tc 0.002, Tc2 0
        // gives 94.00 − (0.06 − 0.05) = 93.99; with RL 94.00 the deviation is 0.01.
        result.CorrectedLevel = result.MeasuredLevel - (
                                  result.EnvT * result.EnvT * result.Tc2 + result.EnvT * result.Tc 
                                  -
                                  (result.RT * result.RT * result.Tc2 + result.RT * result.Tc));
        result.Deviation = Math.Abs(result.CorrectedLevel - result.RL);

        bool isGood;
        // Each acceptance level's dB limit is divided by Vf, so Point5dB with Vf 2 accepts
        // deviations up to 0.25; an unlisted level throws before any LED command is sent.
        switch (acceptanceLevel) {
          case SysCheckAcceptanceLevel.Point3dB:
            isGood = result.Deviation <= 0.3/result.Vf;
            break;
          case SysCheckAcceptanceLevel.Point5dB:
            isGood = result.Deviation <= 0.5/result.Vf;
            break;
          case SysCheckAcceptanceLevel.Point8dB:
            isGood = result.Deviation <= 0.8/result.Vf;
            break;
          case SysCheckAcceptanceLevel.OnedB:
            isGood = result.Deviation <= 1.0/result.Vf;
            break;
          case SysCheckAcceptanceLevel.OnePoint5dB:
            isGood = result.Deviation <= 1.5/result.Vf;
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
        // A pass puts 10 in the second argument and 0 in the first, and a fail swaps them; the
        // same isGood sets the returned Code.
        var ledCmd = SysCheckOperations.BuildEnableLedCmd(
          isGood ? 0 : 10,
          isGood ? 10 : 0,
          0);
        SysCheckOperations.RunSysCheckCommand(teds, family, userData, ledCmd, false);

        teTimer.Stop();
        result.Code = isGood ? SysCheckResultCode.Success : SysCheckResultCode.FailedLimits;
        return result;
      }
      finally {
        // needRestart is true only between the timer stop after the write and the restart after
        // measurement. The Stop call runs whenever teds.IsRunning is true, including after early
        // returns.
        if (needRestart) {
          teTimer.Start();
        }
        if (teds.IsRunning) {
          teTimer.Stop();
        }
      }
    }

    /// <summary>
    /// Parses with HexNumber and CurrentCulture, e.g. "00A0" gives 160; hexValue is 0 when the key
    /// is missing.
    /// </summary>
    private static bool TryFindRefHex(string str, string refStr, out int hexValue) {
      if (TryFindRefString(str, refStr, out var stringValue))
        return int.TryParse(stringValue, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hexValue);
      hexValue = 0;
      return false;
    }

    /// <summary>
    /// Unlike TryFindRefString, this scans the whole text split on single spaces and matches only
    /// the exact token "Env". The first "Env" with at least three tokens after it decides the
    /// result, e.g. "Env 25.1 99.6 20" gives 25.1, 99.6 and 20. All three stay NaN when no such
    /// token exists.
    /// </summary>
    private static bool TryFindEnv(string str, out double t, out double p, out double h) {
      var list = str.Split(' ');
      t = p = h = double.NaN;
      for (var i = 0; i < list.Length; i++) {
        if ( (list[i] != "Env") || i >= list.Length - 3)
          continue;
        return double.TryParse(list[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out t) &&
               double.TryParse(list[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out p) &&
               double.TryParse(list[i + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
      }
      return false;
    }

    /// <summary>
    /// InvariantCulture makes a dot the decimal separator in any locale, and NumberStyles.Float
    /// accepts exponent forms such as -5.05e-7; refValue is NaN when the key is missing.
    /// </summary>
    private static bool TryFindRefDouble(string str, string refStr, out double refValue) {
      if (TryFindRefString(str, refStr, out var valueStr))
        return double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out refValue);
      refValue = double.NaN;
      return false;
    }

    /// <summary>
    /// Looks only inside the first "{:" … "}" block, split on spaces with empty entries dropped. It
    /// returns the token after the first exact, case-sensitive match of refStr that isn't the last
    /// token. E.g. "{: RL 88.23 RT 25.3 }" with "RT" gives "25.3", and a key at the very end of the
    /// block is skipped.
    /// </summary>
    private static bool TryFindRefString(string str, string refStr, out string outStr) {
      outStr = string.Empty;
      if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(refStr))
        return false;
      var refIndex1 = str.IndexOf("{:", StringComparison.Ordinal);
      if (refIndex1 == -1)
        return false;
      var refIndex2 = str.IndexOf("}", refIndex1, StringComparison.Ordinal);
      if(refIndex2 == -1)
        return false;
      str = str.Substring(refIndex1 + "{:".Length, refIndex2 - refIndex1 - "{:".Length); //get substring between { : and }
      var list = str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      for (var i = 0; i < list.Length; i++) {
        if ((list[i] != refStr) || i >= list.Length-1)
          continue;
        outStr = list[i+1];
        return true;
      }
      return false;
    }
  }
}
