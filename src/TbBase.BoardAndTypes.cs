/*
 * Part of the testbench base class that connects to the board, queues script files on the
 * background worker, and checks that a register enum follows a byte-sliced naming scheme. It also
 * reads every auto-read instrument, registers random value sources, and holds the nested types for
 * command-line parameters, math instrument setup and random coverage lists. Connect calls Init
 * first and only uses ComB and BoardB after that, and BoardB.Init runs only once the link is up.
 * RandListInfo records which values a random list has handed out and reports when a full pass
 * through them is complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using OBDEREN.ComInterfaces;
using OBDEREN.Common.Utils;
using OBDEREN.Instruments;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Testbench
{
    public abstract partial class TbBase : MessagePublisher, IDisposable
    {
        /// <summary>
        /// Differs from EnqueueFile only in the last argument given to
        /// BackgrWorker.EnqueueRunFromFile, true here; both pass the same AnalyseCleanUp and
        /// TestResult, and the result is whatever that call returns.
        /// </summary>
        public bool EnqueueFilePeriodic(string path)
        {
            return BackgrWorker.EnqueueRunFromFile(path, false, AnalyseCleanUp, TestResult, true);
        }

        public bool EnqueueFile(string path)
        {
            return BackgrWorker.EnqueueRunFromFile(path, false, AnalyseCleanUp, TestResult, false);
        }

        /// <summary>
        /// The backslashes escape the literal dot and colons, so a run time of 1 day, 2 h, 3 min
        /// and 4 s prints as "01.02:03:04".
        /// </summary>
        public string LastTotalRunTimeStr => LastTotalRunTime.ToString("dd\\.hh\\:mm\\:ss");

        /// <summary>
        /// While ComB does not exist, the getter reports true and the setter keeps the value in
        /// _forceReconnect; once ComB exists, both read and write its own ForceReconnect.
        /// </summary>
        public bool ForceReconnect
        {
            get { return ComB == null || ComB.ForceReconnect; }
            set
            {
                if (ComB == null)
                {
                    _forceReconnect = value;
                    return;
                }
                ComB.ForceReconnect = value;
            }
        }

        /// <summary>
        /// Connect to MS board over USB interface
        /// Automatically determins the COM port or if specified will attempt to connect to a specific COM port
        /// exmaple for connect(“64250")
        /// setting string parameter to null is equivalnt to calling  Connect()
        /// </summary>
        public bool Connect(string comPort)
        {
            PublishMessage(MsgType.Notify, "Connecting to device, this may take a few seconds, please wait...");
            // Init runs before the null check because ComB is read only after it; if ComB is still
            // null afterwards, the method reports an error and returns false without opening
            // anything.
            Init();
            if (ComB == null)
            {
                PublishMessage(MsgType.Error, "Com interface not initialized");
                return false;
            }
            // A null port uses the parameterless Open; any other string, even a blank one, is
            // passed to Open(comPort).
            if (comPort == null)
            {
                ComB.Open();
            }
            else
            {
                ComB.Open(comPort);
            }
            // The board is initialized only after the link reports connected, so BoardB.Init never
            // runs on a closed interface.
            if (ComB.IsConnected)
            {
                BoardB.Init();
                return true;
            }
            // The message depends on whether a port was named; a null or blank port gives the
            // generic text.
            if (string.IsNullOrWhiteSpace(comPort))
            {
                PublishMessage(MsgType.Error, "No device found to connect!");
            }
            else
            {
                PublishMessage(MsgType.Error, "No Device found on port " + comPort);
            }
            return false;
        }


        /// <summary>
        /// Collects, for one register name, the bit ranges and enum values of its byte slices;
        /// SRegNames is filled only for entries in the failure list, where it holds the expected
        /// names.
        /// </summary>
        private struct AtomInfo<T>
        {
            public List<byte> LSB;
            public List<byte> MSB;
            public List<T> RegNames;
            public List<string> SRegNames;
        }


        /// <summary>
        /// Checks that every enum member named like NAME_MSB_LSB describes a whole byte and that
        /// each register's bytes are numbered from the top down without gaps, publishing errors and
        /// returning false on any violation. Example: CTRL_15_8 and CTRL_7_0 pass. RegNames keeps
        /// the order in which Enum.GetValues returns the members, which is by underlying value, so
        /// the highest byte of a register must have the smallest value.
        /// </summary>
        public bool RegsBitOffsetCheck<T>()
        {
            var atoms = new Dictionary<string, AtomInfo<T>>();
            var regParse = true;

            //T should be derived from MsDevice
            var names = Enum.GetNames(typeof(T));
            var values = (T[]) Enum.GetValues(typeof(T));

            // GetNames and GetValues use the same ordering, so index i pairs each name with its
            // value.
            for (ushort i = 0; i < names.Length; i++)
            {
                var s = names[i];
                var v = values[i];
                var pos = s.Length;
                var atomChar = s[pos - 1];
                // Members whose name ends in a letter have no bit suffix and are skipped.
                if (char.IsLetter(atomChar))
                {
                    continue;
                }

                //Parse string
                var split = s.Split('_');
                var countSplit = split.Length;
                // At least a name part plus two index parts is required; "A_7" is rejected.
                if (countSplit < 3)
                {
                    PublishMessage(MsgType.Error, "Naming convention violation: " + s);
                    regParse = false;
                    continue;
                }
                // The last two underscore parts are cut off, so the register name may itself
                // contain underscores: "MAIN_CTRL_7_0" gives "MAIN_CTRL".
                var lastIndex = s.LastIndexOf('_');
                var regName = s.Substring(0, lastIndex);
                lastIndex = regName.LastIndexOf('_');
                regName = regName.Substring(0, lastIndex);
                var sMsbIndex = split[countSplit - 2];
                var sLsbIndex = split[countSplit - 1];
                // An index part that is not a number or is above 255 is a violation too.
                byte msbIndex, lsbIndex;
                if (!byte.TryParse(sMsbIndex, out msbIndex) || !byte.TryParse(sLsbIndex, out lsbIndex))
                {
                    PublishMessage(MsgType.Error, "Naming convention violation: " + s);
                    regParse = false;
                    continue;
                }
                AtomInfo<T> info;
                if (atoms.TryGetValue(regName, out info))
                {
                    info.LSB.Add(lsbIndex);
                    info.MSB.Add(msbIndex);
                    info.RegNames.Add(v);
                }
                else
                {
                    var atomInfo = new AtomInfo<T>
                                   {
                                       LSB = new List<byte> {lsbIndex},
                                       MSB = new List<byte> {msbIndex},
                                       RegNames = new List<T> {v}
                                   };
                    atoms.Add(regName, atomInfo);
                }

                // These three checks require a whole byte such as 15..8; they clear the result
                // without publishing a message of their own.
                if (lsbIndex%8 != 0)
                {
                    regParse = false;
                }
                if ((msbIndex + 1)%8 != 0)
                {
                    regParse = false;
                }
                if (((msbIndex - lsbIndex)) != 7)
                {
                    regParse = false;
                }
            }

            var failures = new Dictionary<string, AtomInfo<T>>();

            foreach (var atom in atoms)
            {
                var msbCount = atom.Value.MSB.Count;
                var lsbCount = atom.Value.LSB.Count;
                if (msbCount != lsbCount)
                {
                    PublishMessage(MsgType.Error, "Naming convention violation: " + atom.Key + " MSB or LSB suffix missing");
                    regParse = false;
                }
                var count = (byte) Math.Max(msbCount, lsbCount);
                var lsbi = new byte[count];
                var msbi = new byte[count];
                var sreg = new string[count];
                // Expected slices are built from the top down: for two slices this starts at 16,
                // giving NAME_15_8 and then NAME_7_0, each compared with the enum member at the
                // same position.
                var currentMsbIndex = 8*count;
                var regNameFailure = false;
                for (byte i = 0; i < count; i++)
                {
                    msbi[i] = (byte) (currentMsbIndex - 1);
                    lsbi[i] = (byte) (currentMsbIndex - 8);
                    currentMsbIndex = lsbi[i];
                    sreg[i] = atom.Key + "_" + msbi[i] + "_" + lsbi[i];
                    var name = atom.Value.RegNames[i].ToString();
                    if (sreg[i] != name)
                    {
                        regNameFailure = true;
                    }
                }
                if (regNameFailure)
                {
                    regParse = false;
                    // Only the expected ranges and names are stored; the actual names are looked
                    // up again in atoms when the report is printed.
                    failures.Add(atom.Key, new AtomInfo<T> {LSB = lsbi.ToList(), MSB = msbi.ToList(), SRegNames = sreg.ToList()});
                }
            }

            // Prints every expected name next to the real one and marks each mismatch with
            // "(!!!)", so the whole register is shown in context.
            foreach (var failure in failures)
            {
                PublishMessage(MsgType.Error, "Failure in atom:" + failure.Key);
                for (var i = 0; i < failure.Value.SRegNames.Count; i++)
                {
                    var expected = failure.Value.SRegNames[i];
                    var name = atoms[failure.Key].RegNames[i].ToString();
                    var hasError = expected != name;
                    PublishMessage(MsgType.Error, "Expected:" + expected + " real_name:" + name + ( hasError ? " (!!!)" : ""));
                }
            }


            // True only if every suffixed name parsed and every register matched its expected
            // layout.
            return regParse;
        }

        /// <summary>
        /// This will read all instruments with EnableAutoRead setting to true which read at default
        /// (most likely the last written register value) Take a look at default read content of every instrument
        /// to understnad which read will be triggered.
        /// </summary>
        public void ReadAllInstruments()
        {
            // With no instruments nothing is read, and the math instruments are skipped as well.
            if (_instruments == null || _instruments.Count == 0)
            {
                return;
            }
            var instruments = from instrument in Instruments where instrument.Value.EnableAutoRead select instrument;
            foreach (var instrument in instruments)
            {
                // Only instruments with EnableAutoRead set are read, each through its own default
                // read.
                instrument.Value.ReadDefault();
            }

            foreach (var item in MathInstruments)
            {
                // Every math instrument is read after all the instrument reads have finished, each
                // with false as the second argument.
                MathInstrumentsRead(item.Key, false);
            }
        }

        public void RandInitContinuousRange(
            string name, bool rf, double min, double max, double deadband, int maxSegments)
        {
            // The lambda postpones ContinuousRange.InitRange until RandInit invokes it; name and
            // rf are passed through unchanged.
            RandInit(name, () => ContinuousRange.InitRange(min, max, deadband, maxSegments), rf);
        }




        public void RandInitDiscreteRange(string name, bool rf, long min, long max, int segments)
        {
            RandInit(name, () => DiscreteRange.InitRange(min, max, segments), rf);
        }

        public void RandInitCust(string name, bool rf, params object[] p)
        {
            // The params array itself is the value source, so its elements become the allowed
            // values.
            RandInit(name, () => p, rf);
        }

        /// <summary>
        /// Parameter with description
        /// </summary>
        public static readonly Dictionary<Parameters, string> ParamDescr = new Dictionary<Parameters, string>
                                                                           {
                                                                               {Parameters.RunFilesPeriodic, "Runs files periodically defined in a testbench suit file"},
                                                                               {Parameters.RunFilePeriodic, "Specific testbench file will be run periodically"},
                                                                               {Parameters.RunFiles, "Runs files defined in a testbench suit file"},
                                                                               {Parameters.RunFile, "Specific testbench file will be run"},
                                                                               {Parameters.History, "User defined path to command history file"},
                                                                               {Parameters.LogFileBackupPath, "User defined path to store backups of log files"},
                                                                               {Parameters.LogFileBackupPathAddDate, "Add date (e.g. 20170803) folder to backup path"},
                                                                               {Parameters.LogFileDeleteAfterBackup, "Set to true for automatic deletion of local log file after backup"},
                                                                               {Parameters.LogFileZippedBackup, "Set to true for zipping the log file before backup"},
                                                                               {Parameters.HistoryFileName, "Same as History"},
                                                                               {Parameters.Defines, "Hashtag defines separated by semicolon (e.g. FPGA;G20PASS0)"},
                                                                               {Parameters.Temperatures, "Oven temperatures separated by semicolon"},
                                                                               {Parameters.Exec, "Any script commands to be executed (e.g. Tb.Defs();)"},
                                                                               {Parameters.LogFilePrefix, "User defined will be added to every log file (e.g. FPGA)"},
                                                                               {Parameters.TimeStamp, "Enable/Disable timestamp to console output (not log file), true/false"},
                                                                               {Parameters.Silent, "Enable/Disable console output, true/false"},
                                                                               {Parameters.RandPeriodicRun, "Enable/Disable random order of periodic testbench files"},
                                                                               {Parameters.quikeval, "Command line parameter set by quikeval software only"},
                                                                               {Parameters.Verbose, "Enable/Disable verbose messages to log-file/console, true/false"},
                                                                               {Parameters.TestbenchType, "Define the testbench type (e.g. TbMunduinoOBDEREN2947_8_9)"},
                                                                               {Parameters.TbAssemblies, "Define additional assemblies to search for Tb type"},
                                                                               {Parameters.ScriptPath, "Path to script directory (alternatively use OBDEREN_ScriptPath)"},
                                                                               {Parameters.LogPath, "Path to log file directory, is not specified the script path will be used."},
                                                                               {Parameters.LogFile,"Log all reports to the given log file name."},
                                                                               {Parameters.EnableExtended, "Enable/Disable expert mode, GUI only, true/false"},
                                                                               {Parameters.LinearDesigner, "same as EnableExtended"},
                                                                               {Parameters.EnableExpert, "same as EnableExtended"},
                                                                               {Parameters.InfinitRun, "Run over and over again"},
                                                                               {Parameters.OverallCycles,"Number of overall cycles (-1 = infinite)" }
                                                                           };


        /// <summary>
        /// Shared by all instances and starts out empty.
        /// </summary>
        private static readonly List<Parameters> ExecOrder = new List<Parameters>();

        public struct ParameterInfo
        {
            public Parameters Name;
            public string Value;

            public override string ToString()
            {
                // Produces "Name=Value", e.g. "Silent=true".
                return Name + "=" + Value;
            }
        }

        /// <summary>
        /// used to configure a math_instrument
        /// </summary>
        public class MathConfig
        {
            private string _mathName;
            private string _A;

            private string _B;

            private MathSelect _sel;

            public string MathName => _mathName;

            public string A => _A;

            public string B => _B;

            public MathSelect Sel => _sel;

            public MathConfig(string a, MathSelect sel, string b)
            {
                _A = a;
                _sel = sel;
                _B = b;
                // The name joins A, the name of the selection and B without separators, so with A
                // "V1" and B "V2" the selection name sits between them.
                _mathName = a + sel + b;
            }
        }

        /// <summary>
        /// A random value list for coverage: values are drawn out of _list, each draw is logged in
        /// HitList, and Init refills the list once it is empty.
        /// </summary>
        public class RandListInfo
        {
            public Func<IEnumerable> GetAllowedValues;
            public bool IgnoreCoverage;
            public readonly string Name;
            private bool _randFulFilled;
            private bool _randListInitialized;

            public bool HideReport;

            public bool RandFulFilled
            {
                // A list whose coverage is ignored always counts as fulfilled.
                get { return IgnoreCoverage || _randFulFilled; }
                set { _randFulFilled = value; }
            }

            public readonly List<HitInfo> HitList = new List<HitInfo>();
            public readonly DateTime StartTime = DateTime.Now;

            private readonly List<object> _list = new List< object>();

            /// <summary>
            /// instances of an item will be removed every time it gets
            /// added in the runner (works well unless there are "invalid" fillings in random).
            /// </summary>
            /// <param name="name">will be propagated when added to runner, needed for report.</param>
            /// <param name="rf">Ignore result in ExecutionTime Analysis Report</param>
            /// <param name="afterOthersFulfilled">randomize this item list after every other list has been completed</param>
            public RandListInfo(string name, bool rf, bool afterOthersFulfilled)
            {
                GetAllowedValues = null;
                Name = name;
                // IgnoreCoverage is the negation of rf, so rf = false makes RandFulFilled always
                // true regardless of draws.
                IgnoreCoverage = !rf;
                AfterOthersFulfilled = afterOthersFulfilled;
            }

            /// <summary>
            ///     number of instances of an item will be that of the source.
            /// </summary>
            /// <param name="name">will be propagated when added to runner, needed for report.</param>
            /// <param name="getAllowedValues">values to add to ram. Container must not change content. set null, then add when what you want in the list, then call Init() at some point.</param>
            /// <param name="rf">Ignore result in ExecutionTime Analysis Report</param>
            /// <param name="afterOthersFulfilled">randomize this item list after every other list has been completed</param>
            public RandListInfo(string name, Func<IEnumerable> getAllowedValues, bool rf, bool afterOthersFulfilled)
            {
                // getAllowedValues may be null; Init then marks the list initialized but leaves it
                // empty until values are added by other means.
                GetAllowedValues = getAllowedValues;
                Name = name;
                IgnoreCoverage = !rf;
                AfterOthersFulfilled = afterOthersFulfilled;
            }

            /// <summary>
            /// randomize this item list after every other list has been completed
            /// </summary>
            public bool AfterOthersFulfilled { get; set; }


            public object LastHit { get; private set; }

            /// <summary>
            /// in case this is set to null in ctor, this Init must be called to fill the list which provides randomize item
            /// </summary>
            public bool Init()
            {
                // Refilling happens only when the list is empty, so calling Init while values
                // remain does nothing and returns false.
                if (!_list.IsListEmpty())
                {
                    return false;
                }
                // On the first Init this sets RandFulFilled to false; on every later refill of a
                // drained list it sets it to true, marking that a full pass through the values has
                // been made.
                RandFulFilled = _randListInitialized;
                _randListInitialized = true;

                if (GetAllowedValues == null)
                {
                    return false;
                }
                // GetAllowedValues is invoked on every refill, so the container it returns must
                // still hold the same values each time.
                var container = GetAllowedValues();

                _list.RandAddRange(container);
                return true;
            }

            public int ListCount =>  _list.Count;

            public bool ListIsEmpty => _list.IsListEmpty();

            /// <summary>
            /// Tells a list drained by drawing apart from one that has never been initialized.
            /// </summary>
            public bool ListIsEmptyAfterInit => _randListInitialized && ListIsEmpty;

            public void AddHitRand(int run, object l, Random rand)
            {
                // For a range object a new value is drawn with rand and LastHit holds that drawn
                // value; otherwise LastHit is the object itself.
                if (l is IRandRange)
                {
                    var rr = (IRandRange) l;
                    rr.RandBetween(rand);
                    LastHit = rr.RandValue;
                }
                else
                {
                    LastHit = l;
                }
                // HitList stores the object passed in, which for a range is the range itself
                // rather than the value drawn from it.
                HitList.Add(new HitInfo { Run = run, Value = l });
            }

            public void Reset()
            {
                // Clearing both flags makes the next Init behave like the first one, leaving
                // RandFulFilled false.
                _list.Clear();
                RandFulFilled = false;
                _randListInitialized = false;
            }

            public object ListRandRemoveObj()
            {
                // Takes one object out of _list through the RandRemoveObj extension, so each drawn
                // value leaves the list until the next refill.
                return _list.RandRemoveObj();
            }

            public void ListClear()
            {
                _list.Clear();
            }

            public struct HitInfo
            {
                public int Run;
                public object Value;

                public override string ToString()
                {
                    // Formats a hit as "[run]:value", e.g. "[3]:42".
                    return $"[{Run}]:{Value}";
                }
            }
        }

        #region Nested Types

        public enum AnalyseErrorFailure
        {
            None,
            AnalyseErrorsFailures,
            AnalyseIgnoreErrorsFailures,
            StopOnError,
            StopOnErrorAndFailure
        }

        /// <summary>
        /// Command-line parameter names; most have a matching help text in ParamDescr.
        /// </summary>
        public enum Parameters
        {
            RunFilesPeriodic,
            RunFilePeriodic,
            RunFiles,
            RunFile,

            LogFileBackupPath,
            LogFileBackupPathAddDate,

            History,
            HistoryFileName,
            Defines,
            Temperatures,
            Exec,
            LogFile,
            LogFilePrefix,
            TimeStamp,
            Silent,
            OverallCycles,
            InfinitRun,
            Verbose,
            TestbenchType,
            ScriptPath,
            LogPath,
            LinearDesigner,
            EnableExtended,
            EnableExpert,
            UnKnown,
            quikeval,
            RandPeriodicRun,
            TbAssemblies,
            LogFileZippedBackup,
            LogFileDeleteAfterBackup,

        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Static, so the log writer and the disposables collection are shared by every TbBase
        /// instance.
        /// </summary>
        private static StreamWriter _logWriter = null;
        private static readonly CompositeDisposable CompDisposable = new CompositeDisposable();

        #endregion
    }
}
