/*
 * Applies command-line parameters to the test bench and manages named instrument drivers,
 * two-instrument math channels and a table of user functions, plus the shared background worker
 * and disposal. ParseParameters first resets the run-file, temperature and exec-command lists,
 * then moves path and log-file entries to the front so they take effect before anything that
 * depends on them. Each added instrument is stored in the Instruments dictionary and registered
 * with the background worker under its name. After every add or remove, RegenInstrStr rebuilds the
 * worker's SpecialVars text from the current instrument names. MathInstrumentsRead combines the
 * LastResult of two of these instruments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.Instruments;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;


namespace OBDEREN.Testbench
{
        public abstract partial class TbBase : MessagePublisher, IDisposable
        {

            #region Set by cmd parameters
        
            /// <summary>
            /// Returns true only if no parameter failed; a parse error, a bad OverallCycles value
            /// or a bad Temperatures value returns false at once, leaving later parameters
            /// unapplied and _lastArgs unchanged.
            /// </summary>
            public bool ParseParameters(string[] args)
            {
                // A null argument array is treated like an empty one, so the reset and
                // history-file steps below still run.
                if(args == null)
                    args = new string[0];
                if (args.Length <= 0)
                    PublishMessage(MsgType.Warning, "ParseParameters: no arguments found!");
                else
                {
                    // Aggregate without a seed is safe here because this branch only runs when
                    // args has at least one entry; entries are joined with single spaces.
                    PublishMessage(MsgType.Information, "ParseParameters: Agrs:"+args.Aggregate((current, next) => current + @" " + next));
                }
                var result = true;
                var failed = false;
                

                bool parseError;
                List<ParameterInfo> ignoredByCmdLine;
                // Besides the parsed list, this reports whether any entry failed to parse and
                // which entries were passed over in favour of command-line values.
                List<ParameterInfo> parameters = GetParametersEnumerable(args, out parseError, out ignoredByCmdLine);
                if (parseError)
                {
                    // The "no arguments" fallback is shown for an empty args array. The seeded
                    // Aggregate gives an empty list when no entry is unknown, or every entry is.
                    PublishMessage(MsgType.Error, string.Format("Following parameters couldn't be parsed:\n{0}", (args.Length <= 0) ? "no arguments" : parameters.Where(x=>x.Name==Parameters.UnKnown).Select(arg => arg.Value + Environment.NewLine).Aggregate("", (a, b) => (a + b))));
                    PublishMessage(MsgType.Information, string.Format("The following parameters were parsed:\n{0}", (args.Length <= 0) ? "no arguments" : parameters.Where(x => x.Name != Parameters.UnKnown).Select(arg => arg.ToString() + Environment.NewLine).Aggregate("", (a, b) => (a + b))));
                    PublishMessage(MsgType.Error, "Agrs:" + args.ListToString());
                    return false;
                }
                // Passed-over entries only produce a warning; parsing carries on.
                if (!ignoredByCmdLine.IsEmpty())
                {
                    PublishMessage(MsgType.Warning, "Following environment variables were ignored as they were defined as command line arguments:"+Environment.NewLine+ignoredByCmdLine.ListToString());
                }

                var i = 0;
                // Moves every LogFile entry to index 0. Removing at i and inserting at 0 shifts
                // only the items before i, so the next item to check is still at i+1. With several
                // LogFile entries, the last one found ends up first.
                for (i = 0; i < parameters.Count; i++)
                {
                    ParameterInfo pi = parameters[i];
                    if (pi.Name == Parameters.LogFile)
                    {
                        parameters.RemoveAt(i);
                        parameters.Insert(0, pi);                        
                    }
                }

                i = 0;
                // Runs after the LogFile pass, so ScriptPath and LogPath end up ahead of LogFile.
                // For example, LogFile, Exec, LogPath becomes LogPath, LogFile, Exec. LogPath is
                // then set before InvokeLogFile reads it.
                for (i = 0; i < parameters.Count; i++)
                {
                    ParameterInfo pi = parameters[i];
                    if (pi.Name == Parameters.ScriptPath || pi.Name == Parameters.LogPath)
                    {
                        parameters.RemoveAt(i);
                        parameters.Insert(0, pi);
                    }
                }


                // Clears the state from any earlier call, so a second ParseParameters does not add
                // to the lists left by the first.
                ExecuteCommandsInitDone = false;
                ExecOrder.Clear();
                _runFiles.Clear();
                _runFilesPeriodic.Clear();
                _temperatures.Clear();
                _execCommands.Clear();

                for (i = 0; i < parameters.Count; i++)
                {
                    Parameters par = parameters[i].Name;
                    string val = parameters[i].Value;                    
                    switch (par)
                    {
                        case Parameters.RunFilesPeriodic:
                            {
                                RunFilesAdd(val, true);
                                break;
                            }
                        case Parameters.RunFilePeriodic:
                            {
                                // The value is a ';'-separated list and empty pieces are dropped,
                                // so "a.cs;;b.cs;" adds just a.cs and b.cs.
                                string[] d = val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                _runFilesPeriodic.AddRange(d);
                                break;
                            }
                        case Parameters.RunFiles://Will be executed only ones                        
                            {
                                RunFilesAdd(val, false);
                                break;
                            }
                        case Parameters.RunFile://Will be executed only ones
                            {
                                string[] d = val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                _runFiles.AddRange(d);
                                break;
                            }
                        case Parameters.LogPath:
                            {
                                // Only an existing directory is accepted; otherwise LogPath keeps
                                // its previous value and this parameter counts as failed.
                                if (Directory.Exists(val))
                                {
                                    LogPath = val;
                                }
                                else
                                {
                                    PublishMessage(MsgType.Error, "Directory {0} not found!", val);
                                    result = false;
                                }
                                break;
                            }
                        case Parameters.LogFile:
                            {
                                LogFile = val;
                                // Uses LogPath as it stands now, which is why LogPath entries were
                                // moved ahead of LogFile.
                                InvokeLogFile(LogFile, LogPath, true);
                                break;
                            }
                        case Parameters.ScriptPath:
                            {
                                // Same rule as LogPath: a missing directory leaves the script
                                // search path unchanged and marks a failure.
                                if (Directory.Exists(val))
                                {
                                    BackgrWorker.ScriptSearchPath = val;
                                }
                                else
                                {
                                    PublishMessage(MsgType.Error, "Directory {0} not found!", val);
                                    result = false;
                                }
                                break;
                            }

                        case Parameters.LogFileDeleteAfterBackup:
                            {
                                // result is this parameter's outcome; a failure is remembered in
                                // failed after the switch.
                                result = val.TryToBool(ref LogFileDeleteAfterBackup);
                                break;
                            }
                        case Parameters.LogFileZippedBackup:
                            {
                                result = val.TryToBool(ref LogFileZippedBackup);
                                break;
                            }
                        case Parameters.LogFileBackupPath:
                            {
                                LogFileBackupPath = val;
                                break;
                            }
                        case Parameters.LogFileBackupPathAddDate:
                            {
                                result = val.TryToBool(ref LogFileBackupPathAddDate);
                                break;
                            }
                        // Both names write the same field, so the later entry in the list wins.
                        case Parameters.HistoryFileName:
                        case Parameters.History:
                            HistoryFile = val;
                            break;
                        case Parameters.Exec:
                            _execCommands.Add(val);
                            break;
                        case Parameters.LogFilePrefix:
                            LogFilePrefix = val;
                            break;
                        case Parameters.TimeStamp:
                            result = val.TryToBool(ref TimeStamp);
                            break;
                        case Parameters.Silent:
                            result = val.TryToBool(ref Silent);
                            break;
                        case Parameters.RandPeriodicRun:
                            result = val.TryToBool(ref RandPeriodicRun);
                            break;
                        case Parameters.quikeval:
                            // A bare flag with no value switches quick evaluation on; any other
                            // value must parse as a bool.
                            if (string.IsNullOrEmpty(val))
                                QuikEval = true;
                            else
                                result = val.TryToBool(ref QuikEval);
                            break;
                        case Parameters.InfinitRun:
                            result = val.TryToBool(ref InfinitRun);
                            // A successful true also sets OverallCycles to -1, the same coupling
                            // that OverallCycles=-1 sets up in reverse below.
                            if (result && InfinitRun)
                                OverallCycles = -1;
                            break;
                        // All three names set the same EnableExpert flag.
                        case Parameters.LinearDesigner:
                        case Parameters.EnableExtended:
                        case Parameters.EnableExpert:
                            result = val.TryToBool(ref EnableExpert);
                            break;
                        case Parameters.Verbose:
                            result = val.TryToBool(ref Verbose);
                            break;
                        case Parameters.Defines:
                            // Each definition becomes a "#define" exec command, followed by one
                            // Tb.Defs() call. For example, "A;B" adds "#define A", "#define B" and
                            // "Tb.Defs();".
                            string[] defs = val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            _execCommands.AddRange(defs.Select(d => "#define " + d));
                            _execCommands.Add("Tb.Defs();");
                            break;
                        case Parameters.OverallCycles:
                            int iOverallCycles;
                            if (!int.TryParse(val, out iOverallCycles))
                            {

                                PublishMessage(MsgType.Error, "Error parsing OverallCycles: " + val);
                                // Unlike the bool parameters, a non-integer value stops parsing at
                                // once instead of being recorded as a failure.
                                return false;
                            }
                    
                            OverallCycles = iOverallCycles;
                            // -1 means run without end, so InfinitRun is switched on; other values
                            // leave InfinitRun as it was.
                            if (iOverallCycles == -1)
                            {
                                InfinitRun = true;//Specical case overall_cycles=-1. well... for debug and simulations purpose
                            }
                            break;
                        case Parameters.Temperatures:
                            // Unlike the run-file lists, empty entries are kept here. A trailing
                            // ';' yields "", and double.Parse rejects it, so the whole list fails.
                            // The decimal separator is a dot, whatever the machine's culture.
                            var temprStr = val.Split(';');
                            try
                            {
                                // Every entry must parse, or the catch clears the whole list;
                                // "20;85.5" yields 20.0 and 85.5.
                                _temperatures.AddRange(temprStr.Select(t => double.Parse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)));
                            }
                            catch
                            {
                                _temperatures.Clear();
                                {
                                    PublishMessage(MsgType.Error, "Error parsing temperatures: " + val);
                                    return false;
                                }
                            }
                            break;
                    }

                    // result is reset to true so that the next parameter is judged on its own,
                    // while failed keeps the overall outcome.
                    if (!result)
                    {
                        PublishMessage(MsgType.Error, "Failure at: {0}={1}", par, val);
                        failed = true;
                        result = true;
                    }

                    // ExecOrder records each parameter kind once, in the order it was first
                    // applied after the reordering above.
                    if (!ExecOrder.Contains(par))
                        ExecOrder.Add(par);
                }

                //if history file empty or locked, change filename
                if (string.IsNullOrWhiteSpace(HistoryFile))
                {
                    // An empty or whitespace HistoryFile falls back to history.cs in the
                    // application folder.
                    string appFolder = BackgrWorker.GetBestAppFolder();
                    HistoryFile = Path.Combine(appFolder, "history.cs");
                }
                string fileExt = Path.GetExtension(HistoryFile);
                string literalPart = Path.GetFileNameWithoutExtension(HistoryFile);
                string directory = Path.GetDirectoryName(HistoryFile);
                var j = 0; 
                // While the chosen file exists and is locked, a numbered name is tried in the same
                // folder. If history.cs is locked this gives history_0.cs, then history_1.cs, and
                // so on. A file that does not exist yet is used as it is.
                while (File.Exists(HistoryFile) && HistoryFile.IsFileLocked())
                    HistoryFile = Path.Combine(directory, string.Format("{0}_{1}{2}", literalPart, (j++), fileExt));


                _lastArgs = args;
                return !failed;
            }

            #endregion

            #region AddInstruments functions
            

        
            /// <summary>
            /// TbBase._instruments accessor
            /// </summary>
            public Dictionary<string, IInstruments> Instruments
            {
                // Created lazily on first access, so callers never get null. Other methods still
                // test _instruments directly, so that a check does not create the dictionary.
                get { return _instruments ?? (_instruments = new Dictionary<string, IInstruments>()); }
            }

            /// <summary>
            /// Adds an instrument driver for GPIB and saves the reference under 
            /// TbBase.Instruments with the specified name. 
            /// </summary>
            /// <param name="name">instrument variable name</param>
            /// <param name="gpibAddr">instrument GPIB address</param>
            /// <returns>true on success</returns>
            public bool AddInstrument(string name, int gpibAddr)
            {               
                // A name that is already taken is left untouched and still reported as success;
                // only a new name creates a driver.
                if (!ChkInstrument(name, false))
                return true;

                try
                {
                    // Any exception from creating the driver is published and turned into a false
                    // return.
                    IInstruments instr = InstrumentsHelper.CreateInstrument(gpibAddr);
                    return AddInstrument(name, instr);
                }
                catch (Exception ex)
                {
                    PublishMessage(MsgType.Error, "AddInstrument: " + ex.CombineAllExceptions());
                }
                return false;
            }

            /// <summary>
            /// List all available instruments (including virtual)
            /// </summary>
            /// <returns>Array of available instruments</returns>
            public string[] ListInstruments()
            {
                string msg;
                // The helper's text message is published as information, and the array is returned
                // to the caller.
                var buf = InstrumentsHelper.ListInstruments(out msg);
                PublishMessage(MsgType.Information, msg);
                return buf;
            }

            /// <summary>
            /// Get list of instrument access method
            /// </summary>
            /// <returns>Array of access method</returns>
            public string[] InstrumentSessionTypes()
            {
                return InstrumentsHelper.InstrumentSessionTypes();
            }       


            /// <summary>
            /// Adds an instrument driver for VISA address and saves the reference under 
            /// TbBase.Instruments with the specified name. 
            /// </summary>
            /// <param name="sessionType">access mode see: InstrumentSessionTypes()</param>
            /// <param name="name">instrument variable name</param>
            /// <param name="address">address of the instrument (COM, GPIB, etc) toplogy dependent</param>
            /// <returns></returns>
            public bool AddInstrument(string sessionType, string name, string address)
            {
                // Same pattern as the GPIB overload: an existing name returns true without
                // creating anything.
                if (!ChkInstrument(name, false))
                    return true;
                try
                {                    
                    IInstruments instr = InstrumentsHelper.CreateInstrument(sessionType, name, address);
                    return AddInstrument(name, instr);
                }
                catch (Exception ex)
                {
                    PublishMessage(MsgType.Error, "AddInstrument: " + ex.CombineAllExceptions());
                }
                return false;
            }

            /// <summary>
            /// Instrument address can be formatetted in following way: "GPIB0::1::INSTR" or "GPIB::1" or "COM1", etc
            /// depends what VISA driver supports, the standard address formatting can be defined. 
            /// </summary>
            /// <param name="name"></param>
            /// <param name="address"></param>
            /// <returns></returns>
            public bool AddInstrument(string name, string address)
            {               
                // Same pattern as the other overloads; the address is passed through unchanged to
                // the helper.
                if (!ChkInstrument(name, false))
                    return true;
                
                try
                {                   
                    IInstruments instr = InstrumentsHelper.CreateInstrument(address);
                    return AddInstrument(name, instr);
                }
                catch (Exception ex)
                {
                    PublishMessage(MsgType.Error, "AddInstrument: " + ex.CombineAllExceptions());
                }                   
                return false;
            }

        
            /// <summary>
            /// Closes the communication with all formerly loaded instruments. Instruments 
            /// are stored in Tb.Instruments with the name as key.
            /// </summary>
            public void RemoveAllInstruments()
            {
                // Returns early without touching the Instruments property, so an empty bench does
                // not allocate a dictionary.
                if (_instruments == null || _instruments.Count == 0)
                    return;
                // The keys are copied to an array first, because RemoveInstrument changes the
                // dictionary during the loop.
                foreach (var key in Instruments.Keys.ToArray())
                {
                    RemoveInstrument(key);
                }
            }

            /// <summary>
            /// Closes the communication with an instrument, otherwise do nothing.
            /// </summary>
            /// <param name="name">the variable name of the corresponding instrument object</param>
            public void RemoveInstrument(string name)
            {               
                // Quietly returns if the name is not present.
                if (!ChkInstrument(name, true))
                    return;
                
                // The reference is taken before removal so the driver can still be cleaned up
                // after it leaves the dictionary and the worker.
                var instrRef = Instruments[name];
                Instruments.Remove(name);

                BackgrWorker.RemoveExecutionObject(name);
                string ioName = name + "IO";
                // Also drops the name+"IO" alias that AddInstrumentFormattedIO may have
                // registered; this runs whether or not that alias was ever added.
                BackgrWorker.RemoveExecutionObject(ioName);

                instrRef.CleanUp();
                // Rebuilds SpecialVars so that the removed name no longer appears in it.
                RegenInstrStr();
            }

            /// <summary>
            /// Checks if instrument was added
            /// </summary>
            /// <param name="name">the variable name of the device</param>
            /// <returns>true if instrument was added</returns>
            public bool ChkInstrument(string name)
            {
                if (_instruments == null || _instruments.Count == 0)
                    return false;                
                return Instruments.ContainsKey(name);
            }

            /// <summary>
            /// Get instrument reference. If the name is wrong(instrument not defined or removed)
            /// null will be returned.
            /// </summary>
            /// <param name="name">the variable name of the corresponding instrument object</param>
            /// <returns>Instrument reference or null on wrong name (Instrument undefined)</returns>
            public IInstruments GetInstrument(string name)
            {
                // ChkInstrument(name, false) is true when the name is absent, so an unknown name
                // gives null here instead of a KeyNotFoundException.
                if (ChkInstrument(name, false))
                    return null;
                return Instruments[name];
            }

        

            /// <summary>
            /// Checks if instrument exist or not, depending on "exist" parameter. Implementation: ChkInstrument(name) xor exist 
            /// If verbose is set, it prints an extra info message
            /// 
            /// </summary>
            /// <param name="name">the variable name of the device</param>
            /// <param name="exists">expectation</param>
            /// <returns>true if no error</returns>
            public bool ChkInstrument(string name, bool exists)
            {
                bool ChkResult;
                bool result;
                // With no dictionary, or an empty one, nothing exists, so the result is just
                // whether absence was expected.
                if (_instruments == null || _instruments.Count == 0)
                {
                    ChkResult = false;
                    result = !exists;
                }
                else
                {
                    ChkResult = Instruments.ContainsKey(name);
                    result = ChkResult == exists;
                }
                // With Verbose on, the message states whether the instrument exists, whether or
                // not that matched the expectation.
                if (Verbose)
                    PublishMessage(MsgType.Nothing, "Instrument " + name + (ChkResult ? " already exist. Execute RemoveInstrument first." : " doesn't exist. Execute AddInstrument first."));
                return result;
            }

            /// <summary>
            /// Add instrument name reference to TbBase.Instruments  
            /// and registers it as execution object under {name}  
            /// </summary>
            /// <param name="name">instrument variable name</param>
            /// <param name="instr">Some instrument for example HP3458A</param>
            private bool AddInstrument(string name, IInstruments instr)
            {
                // Callers reach this with a name that ChkInstrument found free, but the indexer
                // below would also overwrite an existing entry.
                if (instr == null)
                {
                    PublishMessage(MsgType.Error, "AddInstrument: Null instrument can't be added....");
                    return false;
                }

                // The instrument is first hooked up through TryMakeObserved. It is then stored and
                // named, SpecialVars is rebuilt, and last of all it is registered with the
                // background worker.
                TryMakeObserved(instr);
                Instruments[name] = instr;
                
                instr.Name = name;

                RegenInstrStr();
                
                BackgrWorker.AddExecutionObject(name, instr);
                return true;
            }

          

            /// <summary>
            /// Registers the same instrument object a second time under name + "IO".
            /// RemoveInstrument unregisters that alias as well. An unknown name is reported and
            /// nothing is registered.
            /// </summary>
            public void AddInstrumentFormattedIO(string name)
            {
                // An unknown name gives null from GetInstrument, and the error branch below
                // handles it.
                IInstruments instr = this.GetInstrument(name);
                string ioName = name + "IO";
                if (instr == null)
                {
                    PublishMessage(MsgType.Error, "AddInstrumentFormattedIO: instrument {0} not found", name);
                    return;
                }
           
                BackgrWorker.AddExecutionObject(ioName, instr);
                PublishMessage(MsgType.Information, "FormattedIO of instrument {0} added as {1}", name, ioName);
            }
        
            public void RegenInstrStr()
            {
                // Appends one copy of CompileInstrTmpl per instrument, with the placeholder
                // replaced by the instrument's key. Instruments "dmm" and "src" give the template
                // twice, once with each name. With no instruments the result is an empty string.
                var instrumentsStr = Instruments.Aggregate("", (current, instrument) => current + CompileInstrTmpl.Replace("<!INSTR_NAME>", instrument.Key));
                BackgrWorker.SpecialVars = instrumentsStr;
            }

            #endregion

            #region AddMathFunction functions

            /// <summary>
            /// The explicit values 0 to 3 pick the operation in MathInstrumentsRead; any other
            /// value cast to this type makes that method return NaN.
            /// </summary>
            public enum MathSelect
            {
                Add = 0,
                Sub = 1,
                Mul = 2,
                Div = 3,
            }

            /// <summary>
            /// Property for access TbBase.MathInstruments
            /// </summary>
            public Dictionary<string, MathConfig> MathInstruments
            {
                // Created lazily like Instruments, keyed by each configuration's MathName.
                get { return _mathInstruments ?? (_mathInstruments = new Dictionary<string, MathConfig>()); }
            }

            public void MathInstrumentsCfg(string A, MathSelect Sel, string B)
            {
                var newCfg = new MathConfig(A, Sel, B);
                // A configuration whose MathName already exists is ignored, so the first
                // definition is kept.
                if (MathInstruments.Any(x => x.Value.MathName == newCfg.MathName))
                    return;

                MathInstruments[newCfg.MathName] = newCfg;
            }


            /// <summary>
            /// Function arguments are Meas Instrument names.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="rdFromInstr"></param>
            /// <returns></returns>
            public double MathInstrumentsRead(string name, bool rdFromInstr)
            {
                double r = double.NaN;
            
                MathConfig mc;
                if (!MathInstruments.TryGetValue(name, out mc))
                    return r;

                if (_instruments == null || _instruments.Count == 0)
                    return r;
            
                IInstruments instrA; IInstruments instrB;
                if (!Instruments.TryGetValue(mc.A, out instrA) || !Instruments.TryGetValue(mc.B, out instrB)) return r;


                if (rdFromInstr)
                {
                    instrA.ReadDefault();
                    instrB.ReadDefault();
                }
                switch (mc.Sel)
                {
                    case MathSelect.Add:
                        r = instrA.LastResult + instrB.LastResult;
                        break;
                    case MathSelect.Sub:
                        r = instrA.LastResult - instrB.LastResult;
                        break;
                    case MathSelect.Mul:
                        r = instrA.LastResult * instrB.LastResult;
                        break;
                    case MathSelect.Div:
                        // This is plain double division, so a zero divisor gives infinity or NaN,
                        // not an exception.
                        r = instrA.LastResult / instrB.LastResult;
                        break;
                    default:
                        return double.NaN;
                }
                PublishMessage(mc.MathName, r);
                return r;
            }


            #endregion

            #region BackGr. worker execution
            /// <summary>
            /// Reads and writes the worker held by MessagePublisher.BckWorker, which is reached
            /// through the type name and not through this instance.
            /// </summary>
            public QueuedBackgroundWorker BackgrWorker
            {
                get
                {
                    return MessagePublisher.BckWorker;                  
                }
                protected set
                {
                    // A non-null worker is wired up before it is stored: observer-creation events
                    // are subscribed, and its Observable and Observer are handed to SetObserv. A
                    // null Observable throws before anything is stored.
                    if (value != null)
                    {
                        value.Mp.ObserverCreatedEvent += Mp_ObserverCreatedEvent;

                        var obs = value.Observable;
                        if (obs == null)
                            throw new Exception("Could not create Observable!!!");
                        var obser = value.Observer;
                        SetObserv(obs, obser);
                    }
                    MessagePublisher.BckWorker = value;
                    // Runs for null as well, after the new worker has been stored.
                    UpdateExecObjects();
                }

            }

            private void Mp_ObserverCreatedEvent(object sender, IObserver<ObsVal<object, object>> o)
            {
                // Each new observer on the worker's publisher triggers a refresh of the execution
                // objects.
                UpdateExecObjects();
            }

            #endregion



            #region FunctionDefintions/Invokation/Executions

            public double Tol { get; set; }
            public bool RepeatOnFail { get; set; }

            public object Result { get; set; }
            public object EvalReturn { get; set; }

            public string FcnName { get; set; }

            /// <summary>
            /// Write-only. FcnName must be set first. Each assignment stores the body under that
            /// name, overwriting any earlier body, and then clears FcnName, so every body needs a
            /// fresh FcnName.
            /// </summary>
            public object FcnBody
            {
                set
                {
                    if (string.IsNullOrEmpty(FcnName))
                    {
                        PublishMessage(MsgType.Error,
                            "You must specify FcnName before assigning FcnBody!");
                        // Without a name the body is discarded and only an error is published.
                        FcnName = null;
                        return;
                    }


                    _fcnDict[FcnName] = value;
                    FcnName = null;
                }
 
            }

            /// <summary>
            /// Sets the name and body in the order the FcnBody setter needs.
            /// </summary>
            public void SetFcn(string name, object body)
            {
                FcnName = name;
                FcnBody = body;                
            }

            public bool IsFcnDefined(string name)
            {
                return _fcnDict.ContainsKey(name);
            }

            // returns the given functional argument only if it has the type which is given as a generic type argument
            // publishes errors otherwise
            private bool TryGetDelegate<T>(String name, out T dlgt) where T : class
            {
                object body;
                if (_fcnDict.TryGetValue(name, out body))
                {
                    dlgt = body as T;
                    if (dlgt != null)
                        return true;
                    PublishMessage(MsgType.Error, String.Format("Function {0} exists but is type {1}, expecting type is {2}", name, body.GetType(), typeof(T)));
                    return false;
                }
                PublishMessage(MsgType.Error, String.Format("Function {0} doesn't exist! Will return 0", name));
                dlgt = default(T);
                return false;
            }

            public object GetFcn(string name)
            {
                // Unlike Fcn, an unknown name is not reported; the dictionary indexer throws
                // KeyNotFoundException.
                return _fcnDict[name];
            }

            /// <summary>
            /// The stored body must be a Func&lt;object&gt; for this call to work; a missing name
            /// or a delegate of another arity publishes an error and returns a boxed 0.
            /// </summary>
            public object Fcn(string name)
            {
                Func<object> fnc;
                if (TryGetDelegate(name, out fnc)) return fnc();                
                return 0;
            }

            /// <summary>
            /// Same rule for one argument: the body must be a Func&lt;object, object&gt;, otherwise
            /// the result is 0.
            /// </summary>
            public object Fcn(string name, object par)
            {
                Func<object, object> fnc;
                if (TryGetDelegate(name, out fnc)) return fnc(par);
                return 0;
            }

            /// <summary>
            /// Two-argument form; the stored body must be a Func&lt;object, object, object&gt;.
            /// </summary>
            public object Fcn(string name, object par0, object par1)
            {
                Func<object, object, object> fnc;
                if (TryGetDelegate(name, out fnc)) return fnc(par0, par1);                
                return 0;
            }

            /// <summary>
            /// Three-argument form; the stored body must take three objects and return one.
            /// </summary>
            public object Fcn(string name, object par0, object par1, object par2)
            {
                Func<object, object, object, object> fnc;
                if (TryGetDelegate(name, out fnc)) return fnc(par0, par1, par2);                
                return 0;
            }

            /// <summary>
            /// Four-argument form; the stored body must take four objects and return one.
            /// </summary>
            public object Fcn(string name, object par0, object par1, object par2, object par3)
            {
                Func<object, object, object, object, object> fnc;
                if (TryGetDelegate(name, out fnc)) return fnc(par0, par1, par2, par3);                                
                return 0;
            }

            public void ClrFcn(string name)
            {
                // Removing an unknown name is allowed and does nothing.
                _fcnDict.Remove(name);
            }

            public void ClrAllFcns()
            {
                _fcnDict.Clear();
                PublishMessage(MsgType.Information, "All functions deleted");
            }

            public void Fcns()
            {
                string r = _fcnDict.DicToString();
                PublishMessage(MsgType.Information, "Defined functions: "+Environment.NewLine + r);                
            }

            #endregion


            #region connection, dispose and other base overrides

            public void Dispose()
            {
                // The mail cache is flushed first. CleanUp(true) then runs, the oven server is
                // stopped and the log file is closed, before the worker and base writer are
                // released.
                FlushMailCache();
                CleanUp(true);
                OvenServerKill();
                CloseLogFile();
                // Instruments are closed here only when "REMOVE_INSTR_ON_DISPOSE" is defined;
                // otherwise their drivers are not cleaned up here.
                if (IsDefined("REMOVE_INSTR_ON_DISPOSE"))
                {
                    RemoveAllInstruments();
                }

                
                if (CompDisposable != null)
                {
                    CompDisposable.Dispose();
                }

                // The worker comes from the shared MessagePublisher.BckWorker.
                if (BackgrWorker != null)
                {
                    BackgrWorker.Dispose();
                }
                ((TextWriter)this).Dispose();
            }

            #endregion

            #region connect
            /// <summary>
            /// Convenience form that calls CleanUp with false; Dispose uses true.
            /// </summary>
            public bool CleanUp()
            {
                return CleanUp(false);
            }
           

            public bool Connect()
            {
                // Connects with a null argument; the meaning of null is decided by the Connect
                // overload that takes one.
                return Connect(null);
            }

            public bool AutoConnect { get; set; }

            #endregion

            #region Test setup specific devices
            public DeviceBase DeviceB { get; protected set; }
            public ComBase ComB { get; protected set; }
            public BoardBase BoardB { get; protected set; }
            #endregion



            #region session management

            /// <summary>
            /// Forwards to a static setting on InstrumentsHelper, so the value is shared and not
            /// kept per bench.
            /// </summary>
            public bool SessionInterfaceSocketSelector
            {
                get { return InstrumentsHelper.SessionInterfaceSocketSelector; }
                set { InstrumentsHelper.SessionInterfaceSocketSelector = value; }
            }

            #endregion           
        }
}
