/*
 * Manages per-run log files, the queue of test runs and command-line parsing for the testbench.
 * InvokeLogFile opens a uniquely named log and subscribes it to the observable message stream, and
 * CloseLogFile ends that subscription, backs the log up and can write a pass/fail report and a CSV
 * summary row. EnqueueFileWithLog wraps each script run on the background worker between those two
 * calls, and ExecuteCommands builds a whole cycle from ExecOrder, the run-file lists and the
 * temperature list, then re-queues itself while cycles remain. GetParametersEnumerable turns
 * "name=value" arguments and OBDEREN_ environment variables into ParameterInfo entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

#pragma warning disable 108

namespace OBDEREN.Testbench
{
    public abstract partial class TbBase : MessagePublisher, IDisposable
    {
        public void CloseLogFile()
        {
            // The subscription writes into _logWriter, so it is disposed before the writer is
            // closed; otherwise a value arriving in between would be written to a closed stream.
            if (_toLogfileDisposable != null)
            {
                _toLogfileDisposable.Dispose();
                CompDisposable.Remove(_toLogfileDisposable);
                _toLogfileDisposable = null;
            }

            // With no open writer there is nothing to back up, so no report or summary row is
            // written either.
            if (_logWriter == null)
                return;

            _logWriter.Close();
            _logWriter.Dispose();
            CompDisposable.Remove(_logWriter);
            _logWriter = null;

            var logPathBackup = LogFileBackupPath;
            // A backup is made only when a backup path is configured; newBackupLogFile is the path
            // BackupFile returns, or null when no backup was attempted.
            var newBackupLogFile = (!String.IsNullOrEmpty(logPathBackup)) ? BackupFile( CurrentLogFile, logPathBackup, true, LogFileZippedBackup, LogFileDeleteAfterBackup ) : null;
            var newReportFileName = (newBackupLogFile ?? CurrentLogFile);
            CurrentLogFile = null;

            bool testResult;

            // The report and summary steps need a backup file; when newBackupLogFile is null or
            // blank the method ends here.
            var report = newBackupLogFile;
            if (String.IsNullOrWhiteSpace(report))
                return;

            if (!String.IsNullOrWhiteSpace(AnalyseLastReportFooter) && !String.IsNullOrWhiteSpace(report) )
            {
                // For a zipped backup, the last three characters of the backup path are dropped
                // before the report suffix is appended.
                if(LogFileZippedBackup)
                    report = report.Substring(0, report.Length - 3);

                const string csvExt = "csv";
                testResult = (AnalyseLastReportSeverity == MsgType.Pass);
                // A passing run gets "<backup>.csv"; any other severity gets the severity and
                // BackgrWorker.UserCancel inserted, e.g. "<backup>.<severity><UserCancel>.csv", so
                // the outcome shows in the file name.
                if(testResult)
                    report = string.Format("{0}.{1}", report, csvExt);
                else
                    report = string.Format("{0}.{1}{2}.{3}", report, AnalyseLastReportSeverity, BackgrWorker.UserCancel, csvExt);

                //Write report file next to log file with error count
                report = report.AdjustPathIf();
                File.AppendAllText(report, $"{AnalyseLastReportHeader}{Environment.NewLine}{AnalyseLastReportFooter}" );
            }
            else
            {
                // Without a report footer the result falls back to LastTestResult and the report
                // column of the summary row is built from an empty path.
                testResult = LastTestResult;
                report = "";
            }

            if(!WriteReportSummaryToCsv)
                return;

            StreamWriter summaryWriter = null;
            // LogFileStart is set when InvokeLogFile opens the log, so this is the time from
            // opening the log to closing it.
            LastTotalRunTime = (DateTime.Now - LogFileStart);
            var reportSummary = Path.Combine(_logFileBackupPath, SendMailDisplayName) + ".csv";
            reportSummary = reportSummary.AdjustPathIf();
            string sReportSummaryHeaderAdd = "";
            string sReportSummaryValuesAdd = "";

            // CSVSummaryAdditionalValues holds a sequence of variable names; each name becomes an
            // extra CSV header and its current variable value becomes the matching cell.
            if (this.IsVarDefined("CSVSummaryAdditionalValues"))
            {
                var csvSummaryAdditionalHeaders = this.GetVar("CSVSummaryAdditionalValues");
                foreach (var csvSummaryAdditionalHeader in (IEnumerable<string>)csvSummaryAdditionalHeaders)
                {
                    var csvSummaryAdditionalValue = this.GetVar(csvSummaryAdditionalHeader);
                    sReportSummaryHeaderAdd += $",{csvSummaryAdditionalHeader}";
                    sReportSummaryValuesAdd += $",{csvSummaryAdditionalValue}";
                }
            }

            // Column order must match the header written at creation: filename, result, start
            // time, run time, backup log file and report file, followed by the extra values.
            string reportSummaryLine = $"{LogFile},{(testResult ? "Passed" : "Failed")},{LogFileStart:yyyy/MM/dd HH:mm:ss},{LastTotalRunTimeStr},{FileIOExtension.MakeRelative( newReportFileName, _logFileBackupPath)},{FileIOExtension.MakeRelative( report, _logFileBackupPath)}{sReportSummaryValuesAdd}";
            
            try
            {
                // The header is written only when the summary file is new, so appending runs to an
                // existing file keeps a single header line.
                if (!File.Exists(reportSummary))
                {
                    summaryWriter = File.CreateText(reportSummary);
                    summaryWriter.WriteLine("filename,result,started at,run time,backup log file,report file{0}", sReportSummaryHeaderAdd);
                }
                else
                {
                    summaryWriter = File.AppendText(reportSummary);
                }
                
                summaryWriter.WriteLine(reportSummaryLine);
                summaryWriter.Close();
            }
            catch (Exception exp)
            {
                this.PublishMessage(MsgType.Error, "Failed to write summary {0}", exp.CombineAllExceptions());
                summaryWriter = null;
                try
                {
                    // If the summary cannot be written next to the backups, the same file name is
                    // tried in BackgrWorker.ScriptSearchPath; a second failure is only reported.
                    reportSummary = Path.Combine(BackgrWorker.ScriptSearchPath, Path.GetFileName(reportSummary));

                    if (!File.Exists(reportSummary))
                    {
                        summaryWriter = File.CreateText(reportSummary);
                        summaryWriter.WriteLine("filename,result,started at,run time,backup log file,report file{0}", sReportSummaryHeaderAdd);
                    }
                    else
                    {
                        summaryWriter = File.AppendText(reportSummary);
                    }

                    summaryWriter.WriteLine(reportSummaryLine);
                    summaryWriter.Close();
                }
                catch (Exception exp2)
                {
                    this.PublishMessage(MsgType.Error, "Failed to write summary {0}", exp2.CombineAllExceptions());
                    summaryWriter = null;
                }
            }
        }

        public bool FlushLogFile()
        {
            // Returns false when no log is open, so callers can tell whether the flush happened.
            if (_logWriter == null)
                return false;

            _logWriter.Flush();

            return true;
        }

        public void InvokeLogFile(string name)
        {
            // Uses the resolved LogPath and a timestamp prefix.
            InvokeLogFile(name, LogPath, true);
        }

        public void InvokeLogFile(string name, string logPath, bool addDate)
        {
            // NaN marks "no temperature", so no temperature tag is added to the name.
            InvokeLogFile(name, logPath, addDate, double.NaN);
        }

        /// <summary>
        /// Builds the log name as LogFilePrefix + optional timestamp + optional "T&lt;temp&gt;dC_"
        /// + optional "#&lt;ClientID&gt;_" + name + ".log". For example, ClientID 3, name "a.txt"
        /// and temp 85.4 give "T85dC_#3_a.txt" before the timestamp and prefix are added, because
        /// F0 rounds to whole degrees.
        /// </summary>
        public void InvokeLogFile(string name, string logPath, bool addDate, double temp)
        {
            LogFileStart = DateTime.Now;

            if (string.IsNullOrWhiteSpace(ClientHostName))
                ReadHostName();

            string logFile;
            var clientID = ClientID;
            // A ClientID of -1 means no client number is added to the name.
            var file = clientID != -1 ? "#" + clientID + "_" + name : name;
            if (!double.IsNaN(temp))
                file = $"T{temp:F0}dC_" + file;

            var timestamp = DateTime.Now.ToString(LogFilePrefixTimeStampFormat);

            if (addDate)
                logFile = timestamp + file + ".log";
            else
                logFile = file + ".log";

            logFile = LogFilePrefix + logFile;

            logFile = Path.Combine(logPath, logFile);

            // Any previous log is closed, and possibly backed up and summarised, before the new
            // one is opened.
            CloseLogFile();

            LogFile = name;
            // If cancellation is pending before a writer opens, the loop exits with _logWriter
            // still null and no log is opened.
            for (var count = 0; !BackgrWorker.IsCancellationPending; count++)
            {
                // The retry loop continues until a writer opens or cancellation is pending.
                CurrentLogFile = logFile;
                var expectedPrefix = LogFilePrefix + (addDate ? timestamp : "") + file;
                CurrentLogPrefixInclDate = Path.GetFileNameWithoutExtension(logFile);
                // The retry loop only ever changes the directory-and-extension-free part by
                // appending "_<count>", so the name must start with the one built from prefix,
                // timestamp (if added) and file.
                if (!CurrentLogPrefixInclDate.StartsWith(expectedPrefix, StringComparison.Ordinal))
                    throw new Exception("InvokeLogFile: internal error" );

                try
                {
                    // The file is opened in append mode with read sharing, so other readers can
                    // follow the log while it is written.
                    _logWriter = new StreamWriter(File.Open(logFile, FileMode.Append, FileAccess.Write, FileShare.Read));
                }
                catch (IOException)
                {
                    // When the file cannot be opened, "_<count>" is appended to the name already
                    // tried, so a second failure after "x.log" gives "x_0.log" and then
                    // "x_0_1.log".
                    var oldFileWithoutExt = Path.GetFileNameWithoutExtension(logFile);
                    var fileExtension = Path.GetExtension(logFile);
                    logFile = Path.Combine(Path.GetDirectoryName(logFile) ?? "", $"{oldFileWithoutExt}_{count}{fileExtension}");
                    continue;
                }

                break;
            }
            if (_logWriter == null)
                return;

            _logWriter.WriteLine("New program invoke at:" + DateTime.Now.ToString());

            // Each value on the log observable is written as one line in Summary format for as
            // long as this subscription lives.
            _toLogfileDisposable = _logfileObservable.Subscribe(x =>
            {
                _logWriter.WriteLine(x.ToString(BaseObsVal.StringFormat.Summary));
            }
            );

            // Both are registered with CompDisposable so they are released along with the object;
            // CloseLogFile removes them again when it closes the log.
            CompDisposable.Add(_logWriter);
            CompDisposable.Add(_toLogfileDisposable);
        }

        public DateTime LogFileStart { get; set; }

        public string CurrentLogFile { get; private set; }
        public string CurrentLogPrefixInclDate { get; private set; }

        #region FileRun
        
        public bool EnqueueFileWithLog(string file, bool periodic)
        {
            return EnqueueFileWithLog(file, periodic, double.NaN);
        }

        /// <summary>
        /// Queues three steps in order on the background worker: open a log named after the script
        /// file, run the script, then close and back up the log. Periodic runs also pass
        /// AnalyseCleanUp as the closing action. The returned flag is the one from
        /// EnqueueRunFromFile.
        /// </summary>
        public bool EnqueueFileWithLog(string file, bool periodic, double temp)
        {
            var fname = Path.GetFileName(file);
            Action start = () => InvokeLogFile(fname, LogPath, true, temp);
            
            Action closing = null;

            if (periodic)
            {
                closing = AnalyseCleanUp;
            }

            BackgrWorker.EnqueueAction(start);
            var result = BackgrWorker.EnqueueRunFromFile(file, false, closing, TestResult, periodic);
            BackgrWorker.EnqueueAction(CloseLogFile);
            return result;
        }

        public void ExecuteCommandsReParse()
        {
            // Parsing _lastArgs again lets changed arguments take effect before a new initial run.
            if (ParseParameters(_lastArgs))
                ExecuteCommands(true);
        }

        public void ExecuteCommands()
        {
            // Used for repeated cycles, so one-time run files and Exec commands are not queued
            // again.
            ExecuteCommands(false);
        }

        /// <summary>
        /// Queues one full cycle on the background worker. RunFiles and Exec are queued only when
        /// initialRun is true, while periodic run files and temperature steps are queued for every
        /// temperature in every cycle. At the end the method either re-queues itself or queues the
        /// final oven shutdown and a "USERINPUT" log. The done event is always queued last.
        /// </summary>
        public void ExecuteCommands(bool initialRun)
        {
            InitDefault();
            bool bRunSomething = false;

            if (!ExecuteCommandsInitDone)
            {
                // The flag is set by a queued action, so it becomes true only after the queued
                // work reaches that point.
                BackgrWorker.EnqueueActionRun(() => ExecuteCommandsInitDone = true );
                // If Temperatures are defined, do the **FULL** check (including InitialChecks for all temperatures), so put them to the end
                if (ExecOrder.Contains(Parameters.Temperatures))
                {
                    // The per-temperature loop below walks ExecOrder backwards, so moving
                    // Temperatures to the end makes the oven step the first thing queued in each
                    // temperature pass, ahead of the periodic runs.
                    ExecOrder.Remove(Parameters.Temperatures);
                    ExecOrder.Add(Parameters.Temperatures);
                }
            }

            // When InfinitRun is false, each call uses up one cycle; reaching zero ends the
            // repetition below.
            if (!InfinitRun && OverallCycles > 0)
                OverallCycles--;

            bool ovenSetActive    = false;
            // A single NaN temperature makes the loop below run exactly once, with no oven
            // actions.
            if (_temperatures.IsListEmpty() || !ExecOrder.Contains(Parameters.Temperatures))
            {
                _temperatures.Clear();
                _temperatures.Add(double.NaN);
                this.PublishMessage(MsgType.Notification, "No validation over temperatures");
            }
            else
                this.PublishMessage(MsgType.Notification, "validation over temperatures: " + _temperatures.ListToString() + " dC");

            bool executeRunFiles = false;
            bool executeRunFilesPeriodic = false;
            bool executeCommands = false;

            if (initialRun)
            {
                foreach (var parameter in ExecOrder)
                {
                    switch (parameter)
                    {
                        case Parameters.RunFile:
                        case Parameters.RunFiles:
                            if (!executeRunFiles)
                            {
                                executeRunFiles = true;
                                foreach (var s in _runFiles)
                                {
                                    // Using &= means any run that returns false turns InfinitRun
                                    // off for the rest of the session.
                                    InfinitRun &= EnqueueFileWithLog(s, false );
                                    bRunSomething = true;
                                }
                            }
                            break;

                        case Parameters.Defines:
                        case Parameters.Exec:
                            if (!executeCommands)
                            {
                                executeCommands = true;
                                // Trims each command and ends each with a newline, e.g. [" a ",
                                // "b"] becomes "a" + NewLine + "b" + NewLine, and passes the
                                // resulting string itself to EnqueueRunFromFile with true as the
                                // second argument.
                                var cmdFile = _execCommands.Select(execCommand => execCommand.Trim()).Aggregate("", (current, cmd) => current + (cmd + Environment.NewLine));
                                if (!String.IsNullOrWhiteSpace(cmdFile))
                                {
                                    InfinitRun &= BackgrWorker.EnqueueRunFromFile(cmdFile, true);
                                    bRunSomething = true;
                                }
                            }
                            break;
                    }
                }
            }

            double tempLast = 25; // Assume, room temp
            foreach (var temp in _temperatures)
            {
                // Marks the oven client busy for this temperature pass; the matching release is
                // queued after the pass.
                if (!double.IsNaN(temp))
                    BackgrWorker.EnqueueActionRun(() => OvenClientBusy(true, temp));
                // Reset for each temperature so the periodic files are queued once per
                // temperature, even if both periodic parameters appear in ExecOrder.
                executeRunFilesPeriodic = false;
                for (var iExec = ExecOrder.Count - 1; iExec >= 0; iExec--)
                {
                    var param = ExecOrder[iExec];
                    switch (param)
                    {
                        case Parameters.RunFiles :
                            continue;
                        case Parameters.RunFilePeriodic:
                        case Parameters.RunFilesPeriodic:
                            if (!executeRunFilesPeriodic)
                            {
                                executeRunFilesPeriodic = true;

                                List<string> runFilesPeriodic;

                                // With RandPeriodicRun set, a separate list is filled by
                                // RandAddRange instead of using _runFilesPeriodic directly.
                                if (RandPeriodicRun)
                                {

                                    runFilesPeriodic = new List<string>();

                                    runFilesPeriodic.RandAddRange(_runFilesPeriodic);
                                }
                                else
                                    runFilesPeriodic = _runFilesPeriodic;

                                foreach (var file in runFilesPeriodic)
                                {
                                    InfinitRun &= EnqueueFileWithLog(file, true, temp);
                                    bRunSomething = true;
                                }
                            }
                            continue;
                        case Parameters.LogFile:
                            // Opens a log immediately, not through the queue, when none is
                            // currently open.
                            if (!IsWritingAnyLog)
                                InvokeLogFile(LogFile, LogPath, true);
                            continue;
                        case Parameters.Temperatures:      // Temperature ramp
                            if (double.IsNaN(temp))
                                continue;

                            // The wait scales with the temperature step and is doubled when
                            // cooling. For example, from 25 to 85 gives 60, and a following step
                            // from 85 to -20 gives 105 × 2 = 210.
                            double sleepAfter = Math.Abs( temp - tempLast );
                            if (temp < tempLast)
                                sleepAfter *= 2.0; // Wait 2x longer when cooling

                            // A copy is captured for the lambda so that only the first queued
                            // temperature action switches the oven on.
                            bool lOvenSetActive = !ovenSetActive;
                            Action action = () =>
                            {
                                if(lOvenSetActive)
                                    OvenSetActive(true);
                                // If setting the temperature fails, the rest of the queue is
                                // cancelled instead of running tests at the wrong temperature.
                                if (!OvenSetTemperature(temp, true, sleepAfter ))
                                    BackgrWorker.ClearQueueCancelAsync();
                            };
                            if (!ovenSetActive)
                            {
                                ovenSetActive = true;
                            }
                            BackgrWorker.EnqueueActionRun(action);

                            tempLast = temp;
                            continue;
                        default:
                            continue;
                    }
                }

                if (!double.IsNaN(temp))
                    BackgrWorker.EnqueueActionRun( () => OvenClientBusy(false, 0) );
            }

            // A cycle that queued nothing would otherwise re-queue itself without end, so
            // InfinitRun is cleared.
            if (!bRunSomething)
            {
                this.PublishMessage(MsgType.Notification, "Nothing executed, are you missing some RunFilePeriodic???");
                InfinitRun = false;
            }
                
            if ((OverallCycles > 0) || InfinitRun)
            {
                // The parameterless overload is queued, so later cycles skip RunFiles and Exec.
                BackgrWorker.EnqueueActionRun(ExecuteCommands);
            }
            else
            {
                if (ovenSetActive)
                    BackgrWorker.EnqueueActionRun(() => OvenSetActive(false));

                // executeRunFilesPeriodic reflects only the last temperature pass. A single |
                // evaluates both flags, which gives the same result as || for two bools.
                if (executeRunFilesPeriodic | executeRunFiles)
                {
                    // Free user log file
                    Action start = () => InvokeLogFile("USERINPUT", LogPath, true);
                    BackgrWorker.EnqueueActionRun(start);
                }
            }

            BackgrWorker.EnqueueActionRun(RaiseExecuteCommandsDoneEvent);
        }

        #region Event defs
        public delegate void ExecuteCommandsDoneEventHandler(object sender);

        // Declare the event.
        public event ExecuteCommandsDoneEventHandler ExecuteCommandsDoneEvent;

        public virtual void RaiseExecuteCommandsDoneEvent()
        {
            // The flag is set before the handlers run, so a handler that reads
            // ExecouteCommandsDone already sees true.
            ExecuteCommandsDone = true;
            if (this.ExecuteCommandsDoneEvent != null)
                this.ExecuteCommandsDoneEvent(this);
        }
#endregion
        #endregion

        /// <summary>
        /// Each argument is split at its first '='. Text without '=' or with a name that
        /// Enum.TryParse cannot match case-insensitively is kept as Parameters.UnKnown, and error
        /// is set if any such entry exists. For example, "runfile = x.txt" gives Name RunFile and
        /// Value "x.txt".
        /// </summary>
        public static List<ParameterInfo> GetParametersEnumerable(string[] args, out bool error, out List<ParameterInfo> ignoredEnvVars)
        {
            var pars = new List<ParameterInfo>();

            foreach (var arg in args)
            {
                var index = arg.IndexOf('=');

                if (index < 0)
                {
                    pars.Add(new ParameterInfo { Name = Parameters.UnKnown, Value = arg.Trim() });
                    continue;
                }

                var name = arg.Substring(0, index).Trim();

                var i = index + 1;
                // An argument ending in '=' gets an empty value instead of failing in Substring.
                var valuestr = i < arg.Length ? arg.Substring(i).Trim() : "";
                char quotChar;
                if (valuestr.SurroundedByQuotationMarks(out quotChar))
                    valuestr = valuestr.TrimQuotAndWhiteSpaces(quotChar);

                // Parsing value
                Parameters par;
                bool isvalid = Enum.TryParse(name, true, out par);

                if (!isvalid)
                {
                    pars.Add(new ParameterInfo { Name = Parameters.UnKnown, Value = valuestr });
                    continue;
                }

                pars.Add(new ParameterInfo { Name = par, Value = valuestr });
            }

            var enumValues = Enum.GetValues(typeof(Parameters));

            error = pars.Any(x => x.Name == Parameters.UnKnown);

            ignoredEnvVars = new List<ParameterInfo>();
            // Environment variables named OBDEREN_<PARAMETER> in upper case fill parameters not
            // given as arguments; when an argument exists, the variable is returned in
            // ignoredEnvVars instead.
            foreach (Parameters parametername in enumValues)
            {
                // The enum name is upper-cased, so RunFiles is looked up as OBDEREN_RUNFILES;
                // blank variables are ignored.
                var envVarName = string.Format("OBDEREN_{0}", parametername);
                var envVar = Environment.GetEnvironmentVariable(envVarName.ToUpper());
                if (String.IsNullOrWhiteSpace(envVar))
                    continue;

                var newpar = new ParameterInfo {Name = parametername, Value = envVar};
                if (pars.Where(x => x.Name == parametername).IsEmpty())
                {
                    pars.Add(newpar);
                }
                else
                {
                    ignoredEnvVars.Add(newpar);
                }
            }

            return pars;
        }


        public List<string> RunFilesPeriodic { get { return _runFilesPeriodic; } }
        public List<string> RunFiles { get { return _runFiles; } }

        public string FindFile( string file )
        {
            // The bool result of LookForFile is ignored, so the caller gets whatever path
            // LookForFile left in file.
            BackgrWorker.LookForFile(ref file);

            return file;
        }

        /// <summary>
        /// Only the file name is stored, without its directory, and a name already in the list is
        /// not added twice. The method returns false only when LookForFile cannot find the file.
        /// </summary>
        public bool RunFileAdd(string file, bool periodic)
        {
            if (!BackgrWorker.LookForFile(ref file))
                return false;

            var tmpFile = Path.GetFileName(file);

            var list = periodic ? _runFilesPeriodic : _runFiles;

            if (!list.Contains(tmpFile))
                list.Add(tmpFile);

            return true;
        }

        public bool RunFileRemove(string file, bool periodic)
        {
            // There is no search here; the list entry is matched by file name alone, and false
            // means it was not in the list.
            var tmpFile = Path.GetFileName(file);

            var list = periodic ? _runFilesPeriodic : _runFiles;

            return list.Remove(tmpFile);
        }

        public bool RunFilesAdd(string file, bool periodic)
        {
            var allExists = true;
            // The argument names a list file whose lines, with comments removed, are script names.
            // Each found script is stored exactly as written in the list file, not as its resolved
            // path.
            var fileContent = file.SearchForFile(BackgrWorker.ScriptSearchPathEnum).FileReadAllLinesRemoveComments();
            var list = periodic ? _runFilesPeriodic : _runFiles;

            foreach (var tmpFile in fileContent)
            {
                var fileFound = tmpFile.SearchForFile(BackgrWorker.ScriptSearchPathEnum);
                if (System.IO.File.Exists(fileFound))
                {
                    if (!list.Contains(tmpFile))
                        list.Add(tmpFile);
                    else
                        this.PublishMessage(MsgType.Notification, "File {0} already exists and will be skipped...", tmpFile);
                }
                else
                {
                    this.PublishMessage(MsgType.Error, "File {0} not found, will be skipped...", tmpFile);
                    // A missing script does not stop the loop; the other entries are still added
                    // and the result reports that at least one was missing.
                    allExists = false;
                }
            }

            return allExists;
        }

        public bool RunFileRemoveAllBut(string file, bool periodic)
        {
            // When the file cannot be found, the list is left unchanged.
            if (!BackgrWorker.LookForFile(ref file))
                return false;

            var tmpFile = Path.GetFileName(file);

            var list = periodic ? _runFilesPeriodic : _runFiles;

            list.Clear();

            list.Add(tmpFile);

            return true;
        }

        public string LogPath
        {
            get
            {
                // Falls back to the script search path when no log path is set, and to an empty
                // string, meaning the current directory for Path.Combine, when neither is set.
                if (!String.IsNullOrWhiteSpace(_logPath))
                    return _logPath;
                else if (!string.IsNullOrWhiteSpace(BackgrWorker.ScriptSearchPath))
                    return (BackgrWorker.ScriptSearchPath);
                else
                    return "";
            }
            set
            {
                _logPath = value;
            }
        }

        /// <summary>
        /// True between a successful InvokeLogFile and the next CloseLogFile.
        /// </summary>
        public bool IsWritingAnyLog { get { return _logWriter != null; } }

        public bool ParseParametersFile(string path)
        {
            // The path is resolved against the script search paths before reading, and the whole
            // file content is split into arguments by ToArgs.
            path = path.SearchForFile(BackgrWorker.ScriptSearchPathEnum);

            var str   = File.ReadAllText( path );

            return ParseParameters( str.ToArgs() );
        }

        public string ParseUsage()
        {
            return GetUsage();
        }

        public bool ParseParameters( string argstr )
        {
            return ParseParameters( argstr.ToArgs() );
        }

        public bool ParseParameters()
        {
            // Reparses the arguments kept from the last parse, as ExecuteCommandsReParse does.
            return ParseParameters( _lastArgs );
        }
    }
}
