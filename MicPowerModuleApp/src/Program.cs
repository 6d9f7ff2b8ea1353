namespace MicPowerModuleApp
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using CommandLine;
    using MicPowerModule;
    using DalleVex.Om.PpcLib.Modules;
    using DalleVex.TEDS;

    /// <summary>
    /// Main program for TedsMicUtility.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The maximum duration in seconds of the LED indicator.
        /// </summary>
        private const int MaxLedDuration = 600;

        /// <summary>
        /// Main program for TedsMicUtility that parses command line options and runs specified operation.
        /// </summary>
        /// <param name="args">Array of command line options.</param>
        /// <returns>Exits with 0 (success) or error code if exception thrown.</returns>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Each verb class below maps to one command. WithParsed<object> hands whichever
                // verb matched to Run. When parsing fails, the library prints its own help or
                // errors and Run is not called, so Main still returns 0.
                Parser.Default.ParseArguments<
                    GuiOptions,
                    ListOptions,
                    ReadOptions,
                    VariableOptions,
                    SysCheckReadEnvironment,
                    SysCheckGenOptions,
                    SysCheckLed,
                    SysCheckLevel,
                    SysCheckTemperature,
                    SysCheckPressure,
                    SysCheckFrequency,
                    LoadTeds,
                    DumpTeds,
                    UserData,
                    UserVal,
                    SysCheckFeatures>(args)
                  .WithParsed<object>(Run);
            }
            catch (Exception e)
            {
                // Run catches its own exceptions, so this only sees failures raised while parsing
                // or dispatching.
                Console.WriteLine(Properties.Resources.Error, e.Message);
                // -1 is the only non-zero exit code this program produces.
                return -1;
            }

            // This is also reached after a verb failed inside Run, because Run only prints the
            // error and does not rethrow.
            return 0;
        }

        /// <summary>
        /// Initializes Teds API for specified input.
        /// </summary>
        /// <param name="ch">Specified input.</param>
        /// <returns>Initialized Teds API.</returns>
        private static ITedsDataModule InitTeds(int ch)
        {
            // A new module list is built on every call, so each command enumerates the modules
            // again.
            var mic = new MicPowerSupplyModuleList(true);
            // The adapter binds the list to one input number, and every TEDS or SysCheck call goes
            // through that input.
            return new TedsModuleAdapter(mic, ch);
        }
        
        /// <summary>
        /// Runs specified TedsMicUtility operation.
        /// </summary>
        /// <param name="obj">Specified TedsMicUtility operation.</param>
        private static void Run(object obj)
        {
            // Every verb shares this one handler. A failing device call prints "Error: ..." and
            // the process still exits with 0.
            try
            {
                if (obj is GuiOptions gui)
                {
                    // This blocks until the window is closed.
                    gui.RunForm();
                }
                else if (obj is ListOptions list)
                {
                    // One list serves the whole listing. Each channel adapter below reuses it
                    // instead of calling InitTeds, which would build a new list per channel.
                    var modList = new MicPowerSupplyModuleList(true);
                    foreach (var m in modList.GetMicPowerSupplyModuleList())
                    {
                        // With -t, each module gets a header line followed by one line per input
                        // with its TEDS summary. Without -t, each module is printed on a single
                        // line.
                        if (list.ConnectedTeds)
                        {
                            Console.WriteLine($"{VariantExtensions.Description(m.Variant)}, SN:{m.SerialNumber}");
                            foreach (var ch in m.ChList)
                            {
                                // This reads each channel in turn, so listing with -t takes longer
                                // than a plain list.
                                var micTeds = TedsAcquisition.Acquire(new TedsModuleAdapter(modList, ch));
                                var telemData = new TedsData(micTeds.BasicData);

                                // A microphone without a manufacturer name is shown as "No Teds"
                                // instead of a line of empty fields.
                                var teds = telemData != null && !string.IsNullOrEmpty(telemData.ManufactureName) ?
                                    $"{telemData.ManufactureName}, Model:{telemData.ModelNumber}, SN:{telemData.SerialNumber}" :
                                    Properties.Resources.None;
                                // This prints as "{input}: {summary}", for example "3: No Teds".
                                Console.WriteLine(Properties.Resources.InputNumberAndTedsFormat, ch, teds);
                            }

                            // The blank line separates one module's block from the next.
                            Console.WriteLine();
                        }
                        else
                        {
                            // The inputs come out comma-joined, e.g. "Inputs:[1,2,3]".
                            Console.WriteLine($"SN:{m.SerialNumber}, {m.Model} Inputs:[{string.Join(",", m.ChList)}]");
                        }
                    }
                }
                else if (obj is ReadOptions read)
                {
                    var data = TedsAcquisition.Acquire(InitTeds(read.InputNumber));
                    var teds = new TedsData(data.BasicData);
                    var ui = new TedsUiModel(teds);
                    // The first pass finds the longest name so the second pass can right-align
                    // every name to it.
                    var length = 0;
                    foreach (var keyValue in ui.KeyValues)
                    {
                        length = Math.Max(length, keyValue.Name.Length);
                    }

                    foreach (var keyValue in ui.KeyValues)
                    {
                        // This pads on the left, so the colons line up. With names "Model" (5) and
                        // "SerialNumber" (12), "Model" gets 7 leading spaces.
                        for (var l = 0; l < length - keyValue.Name.Length; l++)
                        {
                            Console.Write(" ");
                        }

                        Console.Write(keyValue.Name);
                        Console.Write(": ");
                        Console.WriteLine(keyValue.Value);
                    }

                    // Like dumpteds, an existing file of the same name is overwritten.
                    if (!string.IsNullOrEmpty(read.FileName))
                    {
                        teds.Save(read.FileName, true);
                    }
                }
                else if (obj is VariableOptions variable)
                {
                    var data = TedsAcquisition.Acquire(InitTeds(variable.InputNumber));
                    var ui = new TedsUiModel(new TedsData(data.BasicData));

                    // -l wins over -v when both are given. With neither, nothing is printed.
                    if (variable.ListVariables)
                    {
                        // A null list means the TEDS data produced no fields at all, which is
                        // different from an empty list.
                        if (ui.KeyValues == null)
                        {
                            Console.WriteLine(Properties.Resources.NoVariablesFound);
                        }
                        else
                        {
                            foreach (var keyValue in ui.KeyValues)
                            {
                                Console.WriteLine(keyValue.Name);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(variable.Variable))
                    {
                        // This is a case-sensitive prefix match, so one -v value can return
                        // several fields. For example, "Cal" matches both "CalDate" and
                        // "CalValue".
                        var values = ui.KeyValues?.FindAll(k => k.Name.StartsWith(variable.Variable));
                        if (values == null || values.Count == 0)
                        {
                            Console.WriteLine(Properties.Resources.NoVariableFound, variable.Variable);
                        }
                        else
                        {
                            foreach (var value in values)
                            {
                                Console.WriteLine(Properties.Resources.NameAndValue, value.Name, value.Value);
                            }
                        }
                    }
                }
                else if (obj is SysCheckReadEnvironment readEnv)
                {
                    var data = SysCheckOperations.ReadEnv(InitTeds(readEnv.InputNumber), 0);
                    // Temperature keeps two decimals. Pressure and humidity are cast to int, which
                    // drops the fraction, so 1013.8 prints as 1013.
                    Console.WriteLine(Properties.Resources.SysCheckEnvFormat, data.Temp.ToString("F2"), (int)data.Pressure, (int)data.Humidity);
                }
                else if (obj is LoadTeds load)
                {
                    // A missing file ends the verb silently, with no message and no write.
                    if (File.Exists(load.FileName))
                    {
                        using (var fs = new FileStream(load.FileName, FileMode.Open))
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            var bytes = new List<byte>();
                            while (!reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                // Only lines starting with "&H" carry data, one hex byte each. All
                                // other lines, including the blank header lines written by
                                // dumpteds, are skipped.
                                if (!string.IsNullOrEmpty(line) && line.StartsWith("&H"))
                                {
                                    // A value above FF or a non-hex character throws here. Because
                                    // of that, nothing is written to the microphone unless the
                                    // whole file parses.
                                    bytes.Add(byte.Parse(line.Substring(2), NumberStyles.HexNumber));
                                }
                            }

                            // The write happens only after the whole file has been read, as one
                            // array.
                            TedsAcquisition.WriteStdTeds(InitTeds(load.InputNumber), bytes.ToArray());
                        }
                    }
                }
                else if (obj is DumpTeds dump)
                {
                    // When the memory read returns null, no file is created.
                    var mem = TedsAcquisition.ReadTedsMemory(InitTeds(dump.InputNumber));
                    if (mem != null)
                    {
                        // FileMode.Create overwrites an existing file of the same name.
                        using (var fs = new FileStream(dump.FileName, FileMode.Create))
                        using (StreamWriter writer = new StreamWriter(fs))
                        {
                            // The three leading blank lines are part of the .TDS layout. loadteds
                            // ignores them because they lack the "&H" prefix, so a dumped file can
                            // be loaded back.
                            writer.WriteLine();
                            writer.WriteLine();
                            writer.WriteLine();
                            foreach (var b in mem)
                            {
                                // X2 pads to two uppercase digits, so byte 10 is written as
                                // "&H0A", which is the form loadteds parses.
                                writer.WriteLine($"&H{b:X2}");
                            }
                        }
                    }
                }
                else if (obj is UserData userData)
                {
                    var mod = InitTeds(userData.InputNumber);
                    // -c takes precedence over -d and -o.
                    if (userData.Clear)
                    {
                        // Clearing is done by writing an empty string.
                        TedsAcquisition.WriteUserData(mod, string.Empty);
                    }
                    else if (!string.IsNullOrEmpty(userData.Data))
                    {
                        // The read-back runs only when the write reported success and -o was not
                        // given. The 2 second pause comes before that read.
                        if (TedsAcquisition.WriteUserData(mod, userData.Data) && !userData.WriteOnly)
                        {
                            System.Threading.Thread.Sleep(2000);
                            Console.WriteLine(TedsAcquisition.ReadUserData(mod));
                        }
                    }
                    else if (!userData.WriteOnly)
                    {
                        // With no -d and no -c, this verb only reads.
                        Console.WriteLine(TedsAcquisition.ReadUserData(mod));
                    }
                    else
                    {
                        // When writing only userdata write it this way -d \"<userdata>\" -o -i<input>
                        Console.WriteLine("For write only mode use: -d \"<userdata>\" -o -i<input>");
                    }
                }
                else if (obj is SysCheckFeatures sysCheckFeatures)
                {
                    // The PID is read from the microphone's reference values as hex text.
                    string pidString = SysCheckOperations.GetRefValue(InitTeds(sysCheckFeatures.InputNumber), "Pid");
                    // Base 16 accepts an optional "0x" prefix. Text that is not hex throws a
                    // FormatException, which Run prints as an error. For example, "1E0" gives 480,
                    // which has bits 5, 6, 7 and 8 set.
                    Pid pid = new Pid(Convert.ToInt32(pidString, 16));

                    Console.WriteLine("Microphone PID: " + pidString);

                    // When both LED bits are set, the RGB bit wins and only "red, green, blue" is
                    // printed.
                    if (pid.isRGBXAbitSet || pid.isRGXAbitSet)
                    {
                        if(pid.isRGBXAbitSet)
                        {
                            Console.WriteLine("LED: red, green, blue");
                        }

                        else if (pid.isRGXAbitSet)
                        {
                            Console.WriteLine("LED: red, green");
                        }
                    }
                    else
                    {
                        Console.WriteLine("LED: none");
                    }

                    // nameof is used only for the printed label. The enum's order has no link to
                    // the bit positions.
                    SysCheckisFeatureSupported(nameof(Pid.SysCheckFeaturesEnum.VerificationFactor), pid.isVFbitSet);
                    SysCheckisFeatureSupported(nameof(Pid.SysCheckFeaturesEnum.AutoRecover), pid.isAutoRecoverBitSet);
                    SysCheckisFeatureSupported(nameof(Pid.SysCheckFeaturesEnum.EnvironmentalSensor), pid.isEnvSensorBitSet);
                    SysCheckisFeatureSupported(nameof(Pid.SysCheckFeaturesEnum.TemperatureSensor), pid.isTempSensorBitSet);
                    SysCheckisFeatureSupported(nameof(Pid.SysCheckFeaturesEnum.SineGenerator), pid.isSineGeneratorBitSet);

                    // This local function only formats one line, e.g. "SineGenerator: supported".
                    void SysCheckisFeatureSupported(string sysCheckFeature, bool isBitSet)
                    {
                        Console.WriteLine(sysCheckFeature + (isBitSet ? ": supported" : ": not supported"));
                    }
                }
                else if (obj is UserVal userVal)
                {
                    var mod = InitTeds(userVal.InputNumber);
                    // The name goes to the device lookup exactly as typed, with no validation.
                    Console.WriteLine(SysCheckOperations.GetRefValue(mod, userVal.Name));
                }
                else if (obj is SysCheckGenOptions gen)
                {
                    // 0 is accepted here and means off. -f defaults to 0 when omitted, so running
                    // sinegen without -f turns the generator off.
                    if (new[] { 0, 250, 500, 1000 }.Contains(gen.Freq))
                    {
                        // On is derived from Freq, so the frequency list above is the only range
                        // check.
                        SysCheckOperations.EnableGen(InitTeds(gen.InputNumber), gen.On, gen.Freq);
                    }
                    else
                    {
                        // This is thrown inside Run's try, so it is printed as an error and the
                        // exit code stays 0.
                        throw new Exception(Properties.Resources.SysCheckFreqencyError);
                    }
                }
                else if (obj is SysCheckLed led)
                {
                    // Each duration is in seconds, and an omitted colour is passed as 0.
                    SysCheckOperations.EnableLed(InitTeds(led.InputNumber), led.Red, led.Green, led.Blue);
                }
                else if (obj is SysCheckLevel level)
                {
                    var mod = InitTeds(level.InputNumber);
                    if (level.Level.HasValue)
                    {
                        // The value is sent as text with two decimals and a decimal point in every
                        // culture. For example, 94 becomes "94.00".
                        SysCheckOperations.SetRefValue(mod, "RL", level.Level.Value.ToString("F2", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine(SysCheckOperations.GetRefValue(mod, "RL"));
                    }
                }
                else if (obj is SysCheckTemperature temp)
                {
                    var mod = InitTeds(temp.InputNumber);
                    if (temp.Temp.HasValue)
                    {
                        // The temperature is sent with one decimal, e.g. 23.14 becomes "23.1".
                        SysCheckOperations.SetRefValue(mod, "RT", temp.Temp.Value.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine(SysCheckOperations.GetRefValue(mod, "RT"));
                    }
                }
                else if (obj is SysCheckPressure pressure)
                {
                    var mod = InitTeds(pressure.InputNumber);
                    if (pressure.Pressure.HasValue)
                    {
                        // Pressure is an int, so F1 always adds ".0", e.g. 1013 becomes "1013.0".
                        SysCheckOperations.SetRefValue(mod, "RP", pressure.Pressure.Value.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine(SysCheckOperations.GetRefValue(mod, "RP"));
                    }
                }
                else if (obj is SysCheckFrequency frequency)
                {
                    var mod = InitTeds(frequency.InputNumber);
                    if (frequency.Frequency.HasValue)
                    {
                        // Frequency is an int, so 250 is sent as "250.0".
                        SysCheckOperations.SetRefValue(mod, "RF", frequency.Frequency.Value.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine(SysCheckOperations.GetRefValue(mod, "RF"));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(Properties.Resources.Error, e.Message);
            }
        }

        /// <summary>
        /// Launches GUI window.
        /// </summary>
        [Verb("gui", isDefault: false, Hidden = true)]
        public class GuiOptions
        {
            /// <summary>
            /// Launch GUI
            /// </summary>
            public void RunForm()
            {
                // Both application settings must be applied before the first window is created.
                // SetCompatibleTextRenderingDefault throws InvalidOperationException if any window
                // already exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // This blocks on the message loop until the main form closes.
                Application.Run(new MainForm(new Modules()));
            }
        }

        /// <summary>
        /// Lists mic power modules and connected teds info.
        /// </summary>
        [Verb("list", false, HelpText = "List connected Mic Power Modules")]
        public class ListOptions
        {
            /// <summary>
            /// Gets or sets whether or not connected teds are listed.
            /// </summary>
            [Option('t', "ConnectedTeds", HelpText = "List all connected TEDS")]
            public bool ConnectedTeds { get; set; }
        }

        /// <summary>
        /// Reads mic teds.
        /// </summary>
        [Verb("teds", false, HelpText = "Read Teds")]
        public class ReadOptions : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query mic teds from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets file path to write teds info to csv format. No file save if null or empty.
            /// </summary>
            [Option('o', HelpText = "file name for csv")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// Reads single teds variable.
        /// </summary>
        [Verb("var", false, HelpText = "Read Teds Field")]
        public class VariableOptions : IReadTeds
        {
            /// <summary>
            /// Gets or sets whether or not to list all variables, use with <see cref="Variable"/> to read all variables with partial variable name.
            /// </summary>
            [Option('l', SetName = "List", HelpText = "List all available variable names")]
            public bool ListVariables { get; set; }

            /// <summary>
            /// Gets or sets Input number to query mic teds variable from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets variable to query value from.
            /// </summary>
            [Option('v', HelpText = "Variable name to read")]
            public string Variable { get; set; }
        }

        /// <summary>
        /// Reads environmental condition with syscheck microphone.
        /// </summary>
        [Verb("readenv", false, HelpText = "Reads environmental conditions by putting a SysCheck microphone into the proper state and running a known procedure. Usage: \"readenv -i[1-99]\"")]
        public class SysCheckReadEnvironment : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }
        }

        /// <summary>
        /// Enables or disables SysCheck microphone sine generator.
        /// </summary>
        [Verb("sinegen", false, HelpText = "Enables or disables the sine generator in a SysCheck microphone at 250, 500, or 1000 Hz. Usage: \"sinegen -i[1-99] -f[250/500/1000]\"")]
        public class SysCheckGenOptions : IReadTeds
        {
            /// <summary>
            /// Gets or sets specified frequency to turn the sine generator on or off when set to <c>zero</c>.
            /// </summary>
            [Option('f', "Freq", HelpText = "Turn sine generator on at one of the frequencies [250/500/1000]")]
            public int Freq { get; set; }

            /// <summary>
            /// Gets value specifying generator is on if <see cref="Freq"/> is greater than 0.
            /// </summary>
            public bool On
            {
                get
                {
                    // Any positive value counts as on. For example, 250 gives true and 0 gives
                    // false. A negative value never reaches EnableGen, because the frequency check
                    // rejects it first.
                    return this.Freq > 0;
                }
            }

            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }
        }

        /// <summary>
        /// Enables or disables SysCheck microphone LED for RGB modules.
        /// </summary>
        [Verb("led", false, HelpText = "Enable a SysCheck microphone LED indicator for a specified duration. Usage: \"led -i[1-99] [-r[0-600]] [-g[0-600]] [-b[0-600]]\"")]
        public class SysCheckLed : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets value specifying duration in seconds to turn on red led.
            /// </summary>
            [Option('r', HelpText = "Turn on Red LED for [1-600] seconds")]
            public int Red { get; set; }

            /// <summary>
            /// Gets or sets value specifying duration in seconds to turn on green led.
            /// </summary>
            [Option('g', HelpText = "Turn on Green LED for [1-600] seconds")]
            public int Green { get; set; }

            /// <summary>
            /// Gets or sets value specifying duration in seconds to turn on blue led.
            /// </summary>
            [Option('b', HelpText = "Turn on Blue LED for [1-600] seconds")]
            public int Blue { get; set; }
        }

        /// <summary>
        /// Gets or sets SysCheck microphone level.
        /// </summary>
        [Verb("RL", false, HelpText = "Gets or sets SysCheck mic reference level in Volts. Usage: \"RL -i[1-99] 94\" to set the level. \"RL -i[1-99]\" to get the level.")]
        public class SysCheckLevel : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets level to set microphone to. Gets level from microphone if null.
            /// </summary>
            [Value(0, Required = false)]
            public double? Level { get; set; }
        }

        /// <summary>
        /// Gets or sets SysCheck microphone temperature.
        /// </summary>
        [Verb("RT", false, HelpText = "Gets or sets SysCheck mic reference temperature in degrees Celsius. Usage: \"RT -i[1-99] 23.1\" to set the temperature. \"RT -i[1-99]\" to get the temperature.")]
        public class SysCheckTemperature : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets temperature to set microphone to. Gets temperature from microphone if null.
            /// </summary>
            [Value(0, Required = false)]
            public double? Temp { get; set; }
        }

        /// <summary>
        /// Gets or sets SysCheck microphone pressure.
        /// </summary>
        [Verb("RP", false, HelpText = "Gets or sets SysCheck mic reference pressure in millibars. Usage: \"RP -i[1-99] 1013\" to set the pressure. \"RP -i[1-99]\" to get the pressure.")]
        public class SysCheckPressure : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets pressure to set microphone to. Gets pressure from microphone if null.
            /// </summary>
            [Value(0, Required = false)]
            public int? Pressure { get; set; }
        }

        /// <summary>
        /// Gets or sets SysCheck microphone frequency.
        /// </summary>
        [Verb("RF", false, HelpText = "Gets or sets SysCheck mic reference frequency in Hertz. Usage: \"RF -i[1-99] 250\" to set the frequency. \"RF -i[1-99]\" to get the frequency.")]
        public class SysCheckFrequency : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets frequency to set microphone to. Gets frequency from microphone if null.
            /// </summary>
            [Value(0, Required = false)]
            public int? Frequency { get; set; }
        }

        /// <summary>
        /// Loads teds from a file to microphone.
        /// </summary>
        [Verb("loadteds", false, HelpText = "Load TEDS info from a file", Hidden = true)]
        public class LoadTeds : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets file name containing teds info.
            /// </summary>
            [Option('f', HelpText = "Specifies the full path to a .TDS file")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// Dumps teds from microphone to doc.
        /// </summary>
        [Verb("dumpteds", false, HelpText ="Write memory contents of TEDS mic to a .TDS file", Hidden = true)]
        public class DumpTeds : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets file name containing teds info.
            /// </summary>
            [Option('f', HelpText = "Specifies the full path to a .TDS file")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// Reads or writes microphone user data.
        /// </summary>
        [Verb("userdata", false, HelpText = "Show contents of the user data in the TEDS microphone if it is a string.", Hidden = true)]
        public class UserData : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets value specifying whether to clear the user data upon connnection to mic.
            /// </summary>
            [Option('c', "Clear", HelpText ="Clears any user data and resets it to a blank string.")]
            public bool Clear { get; set; }

            /// <summary>
            /// Gets or sets user data string to write to microphone.
            /// </summary>
            [Option('d', "Data", HelpText = "Defines contents of the user data as a string.")]
            public string Data { get; set; }

            /// <summary>
            /// Gets or sets or writes only a user data in write mode.
            /// </summary>
            [Option('o', "WriteOnly", HelpText = "Define contents of the user data as a string in write only mode, example: -d \"<userdata>\" -o -i<input>")]
            public bool WriteOnly { get; set; }
        }

        /// <summary>
        /// Reads a specific field value from user data.
        /// </summary>
        [Verb("userval", false, HelpText ="Reads a specific field value from user data", Hidden = true)]
        public class UserVal : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }

            /// <summary>
            /// Gets or sets name to retrieve value from.
            /// </summary>
            [Option('n', "Name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// Reads whether of a fields in teds are supported by mic.
        /// </summary>
        [Verb("sysCheckFeatures", false, HelpText = "Capabilities of the mic are displayed by parsing the PID in the user data: LED, Verification Factor, Auto Recover TEDS, Environmental sensor, Temperature sensor, Sine generator")]
        public class SysCheckFeatures : IReadTeds
        {
            /// <summary>
            /// Gets or sets Input number to query info from.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            public int InputNumber { get; set; }
        }

        /// <summary>
        /// A verb that equires an input, allows matching to input commands.
        /// </summary>
        public interface IReadTeds
        {
            /// <summary>
            /// Gets or sets input number to initialize verbs.
            /// </summary>
            [Option('i', "InputNumber", HelpText = "module input number", Required = true)]
            int InputNumber { get; set; }
        }

        /// <summary>
        /// A class defining a PID.
        /// </summary>            
        private class Pid
        {
            /// <summary>
            /// This holds the raw PID bits as parsed from hex.
            /// </summary>
            private readonly int _pidValue;
            
            /// <summary>
            /// Only the member names are used, as printed labels.
            /// </summary>
            public enum SysCheckFeaturesEnum { LED, VerificationFactor, AutoRecover, EnvironmentalSensor, TemperatureSensor, SineGenerator };
            
            /// <summary>
            /// No bits are validated here. Every flag below is a plain test of one bit.
            /// </summary>
            public Pid(int pidValue) { _pidValue = pidValue; }

            /// <summary>
            /// Bit 5 means an RGB LED. It is checked before bit 6 when both are set.
            /// </summary>
            public bool isRGBXAbitSet => (_pidValue & (1 << 5)) > 0;
            /// <summary>
            /// Bit 6 means a red and green LED.
            /// </summary>
            public bool isRGXAbitSet => (_pidValue & (1 << 6)) > 0;
            /// <summary>
            /// Bit 7 flags the verification factor.
            /// </summary>
            public bool isVFbitSet => (_pidValue & (1 << 7)) > 0;
            /// <summary>
            /// Bit 8 flags auto recover.
            /// </summary>
            public bool isAutoRecoverBitSet => (_pidValue & (1 << 8)) > 0;
            /// <summary>
            /// Bit 4 flags the temperature sensor.
            /// </summary>
            public bool isTempSensorBitSet => (_pidValue & (1 << 4)) > 0;
            /// <summary>
            /// Bit 3 flags the environmental sensor.
            /// </summary>
            public bool isEnvSensorBitSet => (_pidValue & (1 << 3)) > 0;
            /// <summary>
            /// Bit 0 flags the sine generator. Bits 1 and 2 are not read by any flag.
            /// </summary>
            public bool isSineGeneratorBitSet => (_pidValue & (1 << 0)) > 0;
        }
    }
}
