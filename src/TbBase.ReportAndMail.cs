/*
 * Builds the randomization coverage report after test runs, reacts to published error and failure
 * messages, and batches report mail for the testbench. Analyse is called once per run with the
 * run's pass flag. It turns each random list's hits into one CSV-style table of runs by lists,
 * sets the header, footer and severity, then writes and publishes them. StopOnError and
 * AnalyseErrorFailureMsgs subscribe to the message stream, so only one error subscription is
 * active at a time. On a match, the handler runs the stored error action, marks the worker as
 * failed and can pass the message history to SendMail. SendMail sends at once when more than five
 * minutes have passed since the last send; otherwise it gathers bodies into one mail that a later
 * send or FlushMailCache delivers through a queue drained one message at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;


using System.Reactive;
using System.Reactive.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Testbench
{
    public abstract partial class TbBase : MessagePublisher, IDisposable
    {
        /// <summary>
        /// Holds the single active error subscription; StopOnError and AnalyseErrorFailureMsgs
        /// dispose it before creating a new one.
        /// </summary>
        protected IDisposable ErrSubscription;

        #region public fields
        public string SvnUsername = "svnuser";
        public string SvnPassword = "<SVN_PASSWORD>";
        public double OvenTimeout = 600;
        public bool OvenMaster = true;
        /// <summary>
        /// Stays -1 for no client id; AnalyseLastReportToCsv adds a "#id_" file-name prefix only
        /// for other values.
        /// </summary>
        private int _clientID = -1;
        private StringBuilder _runPrcStdStringBuilder = new StringBuilder();
        private StringBuilder _runPrcErrStringBuilder = new StringBuilder();
        public bool LogFileBackupPathAddDate = true;
        public bool LogFileZippedBackup = true;

        public bool WriteReportSummaryToCsv = true;

        private readonly List<string> _runFiles = new List<string>();
        private readonly List<string> _runFilesPeriodic = new List<string>();
        private readonly List<string> _execCommands = new List<string>();
        private readonly List<double> _temperatures = new List<double>();

        public string LogFile = "";
        private string _logPath = "";
        public string HistoryFile = "";
        public string LogFilePrefix = "";
        public bool TimeStamp = true;
        /// <summary>
        /// Keyed with ordinal comparison, so report rows come out in ordinal order of list names,
        /// not culture order.
        /// </summary>
        private readonly SortedDictionary<string, RandListInfo> RandLists =
            new SortedDictionary<string, RandListInfo>(StringComparer.Ordinal);

        /// <summary>
        /// One pass flag per run, appended by Analyse only while random lists exist; the index
        /// matches the Run number stored in each hit.
        /// </summary>
        private readonly List<bool> _randListTbResults = new List<bool>();
        private readonly Dictionary<string, object> _varDictionary = new Dictionary<string, object>();
        private readonly Dictionary<string, List<object>> _varListDictionary = new Dictionary<string, List<object>>();
        public int RandSegments = 10;
        public int MinimumRunCnt = 10;
        public Random Rand = new Random();
        private readonly Dictionary<string, object> _fcnDict = new Dictionary<string, object>();
        private double _ovenAllowedAbsSetErr = 5;
        public readonly string RandListRunFile = "RunFile";
        public bool AlwaysWriteCsvFiles = true;
        public bool ClrErrorActionAfterExecution = true;

        #endregion

        /// <summary>
        /// Each entry holds a lambda rather than a value, so BoardB, ComB, DeviceB and BackgrWorker
        /// are read when the entry is used, not when the constructor runs.
        /// </summary>
        private ObjectContainer<string, Func<object>>[] ExecObjs;

        public TbBase()
        {
            ExecObjs = new ObjectContainer<string, Func<object>>[]
            {
                new ObjectContainer<string, Func<object>>("Tb", () => this),
                new ObjectContainer<string, Func<object>>("Board", () => BoardB),
                new ObjectContainer<string, Func<object>>("Com", () => ComB),
                new ObjectContainer<string, Func<object>>("Device", () => DeviceB),
                new ObjectContainer<string, Func<object>>("Bw", () => BackgrWorker),
            };
        }

        private Action _onError;
        private AnalyseErrorFailure _analyseErrorFailureMsgs;
        /// <summary>
        /// Message being filled; SendMail sets it to null once it is queued, so the next call
        /// builds a fresh one.
        /// </summary>
        private MailMessage _mail;
        private SmtpClient _client;
        private Queue<MailMessage> _sendMailQueue;
        /// <summary>
        /// Non-null only while mail bodies are being gathered for one combined message.
        /// </summary>
        private StringBuilder _sendMailBuilder;
        private string _lastSubject;
        private bool _sendMailInProgress;
        private TimeSpan LastTotalRunTime;

        /// <param name="path">contains the file(s) to RunFile</param>
        public bool RunFile(string path)
        {
            return BackgrWorker.AddFileToStream(path);
        }

        private string _mailFrom = "sender@mail.example";
        private string _mailTo = "recipient@mail.example";
        /// <summary>
        /// Starts at MinValue so the first SendMail always sends at once instead of gathering.
        /// </summary>
        private DateTime _lastTimeMailSend = DateTime.MinValue;
        private bool _lastTestResult = true;
        /// <summary>
        /// Ends with a dot so a name such as "Analyse.log" can be appended directly after the
        /// timestamp.
        /// </summary>
        private const string LogFilePrefixTimeStampFormat = "yyyyMMdd_HHmmss.";

        /// <summary>
        /// Is called after Randomization runs to analyse the coverage.
        /// </summary>
        /// <param name="tbResult">The result of Testbench execution</param>
        public bool Analyse(bool tbResult)
        {
            // Records this run's pass flag only while random lists exist, so runs without random
            // lists add no table column.
            if (!RandLists.IsNullOrEmpty())
            {
                _randListTbResults.Add(tbResult);
            }
            var wasRunCountOk = BackgrWorker.IsRepeating;
            // Returns false early only when coverage is incomplete and the worker is still
            // repeating; the report is written only when coverage is met or repeating has stopped.
            var wasRandOk = AnalyseCoverage();
            if (!wasRandOk)
                if (wasRunCountOk)
                    return false;
            // Lists with no hits that don't require coverage are hidden from the table, but the
            // loops below over RandLists still see them.
            foreach (var lsts in RandLists.Where((lsts) => lsts.Value.HitList.Count == 0 && lsts.Value.IgnoreCoverage))
            {
                lsts.Value.HideReport = true;
            }
            var randValues = RandLists.Where(x => !x.Value.HideReport).ToList();

            var cntListsInCoverage = randValues.Count;
            var now = DateTime.Now;
            // The run time counts from the earliest start among the shown lists; with no shown
            // lists it is zero.
            var testStart = cntListsInCoverage > 0 ?
                randValues.Select(l => l.Value.StartTime).Min() : now;
            LastTotalRunTime = now - testStart;
            var testCnt = _randListTbResults.Count;
            // Cell [list, run] holds that list's hit values for that run; a list hit twice in one
            // run has two values there.
            object[,][] hitList = new object[cntListsInCoverage, testCnt][];
            string[] randListNames = randValues.Select(randInfo => randInfo.Key).ToArray();
            // Column width per run: for example, if in run 0 list A hit 1 and 2 and list B hit 5,
            // the width is 2, the header gets ",0," and the rows become "A,1,2" and "B,5,".
            int[] maxHitListValueCnt = new int[testCnt];
            for (int run = 0; run < testCnt; run++)
            {
                for (int i = 0; i < cntListsInCoverage; i++)
                {
                    var lst = randValues[i];
                    var hitinfo = lst.Value.HitList.Where(hit => hit.Run == run).Select(hit => hit.Value).ToArray();
                    hitList[i, run] = hitinfo;
                    maxHitListValueCnt[run] = Math.Max(maxHitListValueCnt[run], hitinfo.Count());
                }
            }
            var repRandListNames = new string[cntListsInCoverage];
            randListNames.CopyTo(repRandListNames, 0);
            var headLine = "Random List Name";
            var resultsLine = "Run results";
            // With no recorded runs the overall result is FAIL, since there is nothing to pass.
            var overallPass = testCnt > 0;
            for (int run = 0; run < testCnt; run++)
            {
                var cntHitValues = maxHitListValueCnt[run];
                var lstTbRes = _randListTbResults[run];
                overallPass &= lstTbRes;
                // A failed run that is not the last one clears the user cancel, so a cancel caused
                // by an exception does not stay attached to later runs.
                if (!lstTbRes && BackgrWorker.IsUserCancel && run < testCnt - 1)
                {
                    BackgrWorker.UserCancel = null; // ignore cancel on exception
                }
                headLine += String.Concat(",", run);
                resultsLine += lstTbRes ? ",pass" : ",fail";
                var sep = "";
                // Pads header and result lines with empty columns so they stay aligned with the
                // widest hit list of this run.
                if (cntHitValues > 1)
                {
                    sep = new string(',', cntHitValues - 1);
                }
                headLine += sep;
                resultsLine += sep;
                for (int i = 0; i < cntListsInCoverage; i++)
                {
                    var rndValue = hitList[i, run];
                    for (int j = 0; j < cntHitValues; j++)
                    {
                        if (j < rndValue.Length)
                        {
                            var val = rndValue[j];
                            var arr = val as Array;
                            string valuePerCol = null;
                            // Array hit values are joined with " |" inside one cell, and commas in
                            // their elements become " /", so the value doesn't split CSV columns.
                            if (arr != null)
                            {
                                foreach (var htel in arr.Cast<object>().Select(htel => htel.ToString().Replace(",", " /")))
                                {
                                    if (valuePerCol == null)
                                    {
                                        valuePerCol = htel;
                                    }
                                    else
                                    {
                                        valuePerCol += " |" + htel;
                                    }
                                }
                            }
                            else
                            {
                                // Scalar values have their commas replaced by " |" for the same
                                // column reason.
                                valuePerCol = rndValue[j].ToString().Replace(",", " |");
                            }
                            repRandListNames[i] += "," + valuePerCol;
                        }
                        else
                        {
                            // Empty cell for a list with fewer hits than the widest list in this
                            // run.
                            repRandListNames[i] += ",";
                        }
                    }
                }
            }
            headLine += ",Note";
            resultsLine += (",Overall:" + (overallPass ? "PASS" : "FAIL"));
            for (int i = 0; i < cntListsInCoverage; i++)
            {
                // Last column marks whether the list ignores coverage (RnF) or not (RF).
                repRandListNames[i] += "," + (randValues[i].Value.IgnoreCoverage ? "RnF" : "RF");
            }
            // Both flags false is the only case left after the early return above: coverage
            // incomplete and no longer repeating.
            if (!(wasRunCountOk || wasRandOk))
            {
                AnalyseLastReportHeader = "Full coverage of randomization wasn't meet!";
            }
            else
            {
                if (!overallPass)
                {
                    AnalyseLastReportHeader = "Randomization coverage passed, but overall result failed!";
                }
                else
                {
                    AnalyseLastReportHeader = "All randomization passed!";
                }
            }
            StringBuilder report = new StringBuilder();
            report.AppendLine("Randomization Report:");
            report.AppendLine("Total run time: " + LastTotalRunTimeStr);
            report.AppendLine(headLine);
            foreach (var repRandListName in repRandListNames)
            {
                report.AppendLine(repRandListName);
            }
            report.AppendLine(resultsLine);
            if (randListNames.Any(s => s.StartsWith("<") && s.EndsWith(">")))
            {
                report.AppendLine("Random list names surrounded by <>, like <NAME>, are reported values only and not randomized variables!");
            }
            // Lists that require coverage but got no hit are named in the report, even though they
            // may be hidden from the table.
            var noHitListsRequiringCoverage = RandLists.Where(
                lst => (!lst.Value.IgnoreCoverage) && lst.Value.HitList.Count == 0);
            bool msgAdded = false;
            foreach (var lst in noHitListsRequiringCoverage)
            {
                if (!msgAdded)
                {
                    report.AppendLine("Full coverage was requested by the following parameters without any hit:");
                }
                msgAdded = true;
                report.AppendLine(lst.Key);
            }
            // Lists with hits whose randomization isn't fulfilled are listed with their hit count
            // and hit values.
            var notFulfilledLists = RandLists.Where(lst => !lst.Value.RandFulFilled && lst.Value.HitList.Count != 0);
            msgAdded = false;
            foreach (var lst in notFulfilledLists)
            {
                if (!msgAdded)
                {
                    report.AppendLine("Full coverage was not met due to following parameters:");
                }
                msgAdded = true;
                report.AppendLine(String.Format("{0}({1} hits):{2}", lst.Key, lst.Value.HitList.Count,
                    lst.Value.HitList.EnumerableToString("PLAIN", -1, false)));
            }
            if (!(wasRunCountOk || wasRandOk))
            {
                AnalyseLastReportSeverity = MsgType.EMError;
            }
            else
            {
                if (!overallPass)
                {
                    AnalyseLastReportSeverity = MsgType.Warning;
                }
                else
                {
                    AnalyseLastReportSeverity = MsgType.Succeeded;
                }
            }
            AnalyseLastReportFooter = report.ToString();
            // The CSV is written after every analysis when AlwaysWriteCsvFiles is set; otherwise
            // only when a run failed or no run was recorded.
            if (AlwaysWriteCsvFiles || !overallPass)
            {
                AnalyseLastReportToCsv();
            }
            AnalyseShowLastReport();
            AnalyseCleanUp();
            return true;
        }

        public string AnalyseLastReportHeader { get; private set; }

        public string AnalyseLastReportFooter { get; private set; }

        public MsgType AnalyseLastReportSeverity { get; private set; }

        public void AnalyseShowLastReport()
        {
            PublishMessage(AnalyseLastReportSeverity, AnalyseLastReportHeader);
            // The header keeps the report severity, while the footer table is shown as Info for
            // failures and errors so it isn't flagged a second time.
            PublishMessage(AnalyseLastReportSeverity.IsFailureOrError() ? MsgType.Info : MsgType.Succeeded,
                AnalyseLastReportFooter);
        }

        public void AnalyseLastReportToCsv()
        {
            AnalyseLastReportToCsv(null);
        }

        public void AnalyseLastReportToCsv(string file)
        {
            // An explicit file wins over the current log file; with neither, a timestamped
            // "Analyse.log" name is used.
            var csvFile = file ?? CurrentLogFile;
            if (String.IsNullOrEmpty(csvFile))
            {
                csvFile = DateTime.Now.ToString(TbBase.LogFilePrefixTimeStampFormat) + "Analyse.log";
            }
            // Failed reports get the severity and the user cancel in the name, for example
            // "run.log" with Warning and no cancel becomes "run.log.Warning.csv"; a null cancel
            // formats as empty.
            if (AnalyseLastReportSeverity == MsgType.Succeeded)
            {
                csvFile += ".csv";
            }
            else
            {
                csvFile = String.Format("{0}.{1}{2}.{3}", csvFile, AnalyseLastReportSeverity, BackgrWorker.UserCancel, "csv");
            }
            var directory = Path.GetDirectoryName(csvFile);
            // Bare file names are placed in LogPath with LogFilePrefix and, when set, the client
            // id; for example client 3 with prefix "P_" gives "P_#3_run.log.Warning.csv".
            if (!Path.IsPathRooted(csvFile) && String.IsNullOrWhiteSpace(directory))
            {
                var fileName = Path.GetFileName(csvFile);
                var id = ClientID;
                if (id != -1)
                {
                    fileName = String.Concat("#" + id, "_", fileName);
                }
                csvFile = LogFilePrefix + fileName;
                csvFile = Path.Combine(LogPath, csvFile);
            }
            // Appends, so repeated analyses with the same name build up in one file.
            File.AppendAllText(csvFile, string.Format("{0}{1}{2}", AnalyseLastReportHeader, Environment.NewLine, AnalyseLastReportFooter));
        }

        public void ResetFailure()
        {
            BackgrWorker.ResetFailure();
        }

        public void SetFailure()
        {
            BackgrWorker.SetFailure();
        }

        /// <summary>
        /// Reports the run result, stores it, then runs Analyse for this run.
        /// </summary>
        public bool TestResult(bool tbResult)
        {
            if (tbResult)
            {
                PublishMessage(MsgType.Succeeded, "Test passed!");
            }
            else
            {
                PublishMessage(MsgType.Warning, "Test not passed!");
            }
            LastTestResult = tbResult;
            var analyseResult = Analyse(tbResult);
            tbResult |= RepeatOnFail;
            // Returns true only when Analyse returned false (coverage incomplete while still
            // repeating) and either the run passed or RepeatOnFail is set.
            return tbResult && !analyseResult;
        }

        public bool LastTestResult
        {
            get { return _lastTestResult; }
            private set { _lastTestResult = value; }
        }

        public void ClrAllFVD()
        {
            ClrAllFcns();
            ClrAllVars();
            ClrAllDefs();
        }

        /// <summary>
        /// Same as ClrAllFVD, but also clears the lists.
        /// </summary>
        public void ClrAllFVDL()
        {
            ClrAllFcns();
            ClrAllVars();
            ClrAllDefs();
            ClrAllLists();
        }

        public void Expr(string command)
        {
            BackgrWorker.Expr(command, "CS", false);
        }

        public Object Eval(string command)
        {
            return BackgrWorker.Eval(command);
        }

        public void StopOnError(bool enabled)
        {
            StopOnError(enabled, true);
        }

        public void SetOnErrorAction(Action act)
        {
            _onError = act;
        }

        public void ClrOnErrorAction()
        {
            _onError = null;
        }

        public void DoErrorAction()
        {
            // Takes the action into a local and clears the field before calling it, so it runs
            // once when ClrErrorActionAfterExecution is set, and an action stored during the call
            // is not wiped afterwards.
            var act = _onError;
            if (ClrErrorActionAfterExecution)
            {
                _onError = null;
            }
            if (act != null)
            {
                act();
            }
        }

        public Action OnError
        {
            get { return _onError; }
        }

        public void StopOnError(bool enabled, bool stopAlsoOnFailure)
        {
            // Without observers there is no message stream to subscribe to, so nothing changes.
            if (!IsObserved) return;
            AnalyseErrorFailure newSetting = enabled
                ? ((stopAlsoOnFailure) ? AnalyseErrorFailure.StopOnErrorAndFailure : AnalyseErrorFailure.StopOnError)
                : AnalyseErrorFailure.None;
            // Calling again with the active setting keeps the current subscription.
            if (ErrSubscription != null && _analyseErrorFailureMsgs == newSetting) return;

            _analyseErrorFailureMsgs = newSetting;
            if (ErrSubscription != null)
            {
                ErrSubscription.Dispose();
                ErrSubscription = null;
            }
            // Disabling only drops the old subscription; no new one is made.
            if (!enabled)
                return;
            IObservable<BaseObsVal> errs = stopAlsoOnFailure ?
                Observable.Cast<BaseObsVal>().Where(obsval => obsval.IsErrorOrFailure())
                : Observable.Cast<BaseObsVal>().Where(obsval => obsval.IsError());
            // The handler is one-shot: it stops the run on the first matching message and then
            // disposes its own subscription.
            ErrSubscription = errs.Subscribe(x =>
            {
                // Clears the field first, so a StopOnError or AnalyseErrorFailureMsgs call made
                // during the error action sees no active subscription and sets up a new one.
                var thisSubscription = ErrSubscription;
                ErrSubscription = null;
                DoErrorAction();
                BackgrWorker.SetFailure();
                _analyseErrorFailureMsgs = AnalyseErrorFailure.None;
                var msg = x.ToString(BaseObsVal.StringFormat.CfgLinePrintFormat);
                // The message is cut to 20 characters plus "..." for the stop notice and the
                // console.
                if (msg.Length > 20) { msg = msg.Substring(0, 20) + "..."; }
                PublishMessage(MsgType.Succeeded, "Execution gracefully stopped on Error:{0}", msg);
                Console.WriteLine(msg);
                BackgrWorker.ClearQueueCancelAsync();
                if (SendMailOnErrorFailure)
                {
                    SendMail(x);
                }
                thisSubscription.Dispose();
            });
        }

        /// <summary>
        /// The value that triggered the call isn't used; the body is the whole published message
        /// history, and the current log file is recorded as the last mailed report.
        /// </summary>
        private void SendMail(BaseObsVal x)
        {
            var msgs = GetPublishMessageHistory();
            var msg = msgs.ArrToStrLines();
            SendMail(msg);
            LastMailReportLogFile = CurrentLogFile;
        }

        public AnalyseErrorFailure AnalyseErrorFailureMsgsSetting
        {
            get { return _analyseErrorFailureMsgs; }
        }

        public void AnalyseErrorFailureMsgs(bool enabled)
        {
            if (!IsObserved) return;

            // Unlike StopOnError, disabling here still subscribes, so errors and failures are
            // logged as ignored instead of being left unhandled.
            AnalyseErrorFailure newSetting = enabled ? AnalyseErrorFailure.AnalyseErrorsFailures : AnalyseErrorFailure.AnalyseIgnoreErrorsFailures;
            if (ErrSubscription != null && _analyseErrorFailureMsgs == newSetting) return;
            _analyseErrorFailureMsgs = newSetting;
            if (ErrSubscription != null)
            {
                ErrSubscription.Dispose();
                ErrSubscription = null;
            }
            IObservable<BaseObsVal> errs = Observable.Cast<BaseObsVal>().Where(obsval => obsval.IsErrorOrFailure());

            if (enabled)
            {
                // This subscription stays active and handles every error or failure, not only the
                // first.
                ErrSubscription = errs.Subscribe(x =>
                {
                    DoErrorAction();
                    BackgrWorker.SetFailure();
                    if (!SendMailOnErrorFailure) return;
                    SendMail(x);
                });
            }
            else
            {
                ErrSubscription = errs.Subscribe(
                    x => PublishMessage(MsgType.Succeeded, "AnalyseErrorFailureMsgs(false): Ignored! ({0})", x.ToString(BaseObsVal.StringFormat.CfgLineNoLabelsNoIndexPrintFormat)));
            }
        }

        public bool SendMailOnErrorFailure { get; set; }

        /// <summary> The mail server that SendMail delivers to. </summary>
        public string SmtpHost { get; set; } = "smtp.gmail.com";

        public int SmtpPort { get; set; } = 587;

        public string LastMailReportLogFile { get; set; }

        public void MailConfig(string to)
        {
            _mailTo = to;
            MailConfigInitMessage();
        }

        public void MailConfig(string from, string to)
        {
            _mailFrom = from;
            _mailTo = to;
            MailConfigInitMessage();
        }

        private void MailConfigInitMessage()
        {
            _mail = new MailMessage(_mailFrom, _mailTo);
            var displayname = SendMailDisplayName;
            var frm = _mail.From;
            // Replaces the sender with the same address under the current display name.
            _mail.From = new MailAddress(frm.Address, displayname);
        }

        public void FlushMailCache()
        {
            // Does nothing until SendMail has created the client; the null subject and body tell
            // SendMail to send whatever has been gathered.
            if (_client != null)
            {
                SendMail(null, null);
            }
        }

        /// <summary>
        /// Uses the first non-blank of log prefix, COM port and client host name, falling back to
        /// the class name.
        /// </summary>
        public string SendMailDisplayName
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(LogFilePrefix))
                {
                    return LogFilePrefix;
                }
                if (ComB != null && !String.IsNullOrWhiteSpace(ComB.ComPort))
                {
                    return ComB.ComPort;
                }
                if (!String.IsNullOrWhiteSpace(ClientHostName))
                {
                    return ClientHostName;
                }
                return GetType().Name;
            }
        }

        public void SendMail(string body)
        {
            // The subject starts with the user cancel if set, otherwise "Error", followed by the
            // current log file name.
            SendMail(String.Format("{0} report:{1}", BackgrWorker.UserCancel ?? "Error", Path.GetFileName(CurrentLogFile)), body);
        }

        public void SendMail(string subject, string body)
        {
            // A null subject and a null body together mean flush: send gathered text now,
            // regardless of the five-minute window.
            var flushAll = subject == null && body == null;
            if (_mail == null)
            {
                MailConfigInitMessage();
            }
            if (_mail == null)
            {
                PublishMessage(MsgType.EMError, "SendMail: failed to create MailMessage");
                return;
            }
            // The client is created once and reused; its completion event drives the queue.
            if (_client == null)
            {
                _client = new SmtpClient
                {
                    Port = SmtpPort,
                    EnableSsl = true,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    Host = SmtpHost,
                    Credentials = new NetworkCredential("sender@mail.example", "<SMTP_PASSWORD>"),
                };
                _client.SendCompleted += _client_SendCompleted;
            }
            if (_sendMailQueue == null)
            {
                _sendMailQueue = new Queue<MailMessage>(4);
            }
            // Sends when flushing or when more than five minutes have passed since the last send;
            // inside that window, bodies are gathered instead.
            if (flushAll || (DateTime.Now - _lastTimeMailSend).TotalMinutes > 5)
            {
                // Text is pending, so the new body is added to it and all of it goes out as one
                // mail under the subject set when gathering began.
                if (_sendMailBuilder != null)
                {
                    //send aggregated mail on behind
                    if (body != null)
                    {
                        if (_lastSubject != subject)
                        {
                            _sendMailBuilder.AppendLine();
                            _sendMailBuilder.AppendLine(subject);
                        }
                        _sendMailBuilder.AppendLine(body);
                    }
                    // The combined body is cut at 131072 characters (128 × 1024) with "..." added.
                    _mail.Body = _sendMailBuilder.Length > 128 * 1024
                            ? _sendMailBuilder.ToString(0, 128 * 1024) + "..."
                            : _sendMailBuilder.ToString();
                    _sendMailBuilder = null;
                    _lastTimeMailSend = DateTime.Now;
                    _sendMailQueue.Enqueue(_mail);
                    // Called directly with null arguments to start sending if no mail is already
                    // in flight.
                    _client_SendCompleted(null, null);
                    // The queued message is now owned by the queue; clearing the field makes the
                    // next call build a new one.
                    _mail = null;
                }
                else if (body != null)
                {
                    //send single mail
                    _mail.Body = body;
                    _lastTimeMailSend = DateTime.Now;
                    var frm = _mail.From;
                    _mail.From = new MailAddress(frm.Address, SendMailDisplayName);
                    _mail.Subject = SendMailGetSubject(subject);
                    _sendMailQueue.Enqueue(_mail);
                    _client_SendCompleted(null, null);
                    _mail = null;
                }
            }
            else
            {
                // The first gathered body sets the subject with "(and others)"; later bodies only
                // add text.
                if (_sendMailBuilder == null)
                {
                    _sendMailBuilder = new StringBuilder();
                    _mail.Subject = SendMailGetSubject(subject, true);
                }
                if (String.IsNullOrWhiteSpace(_mail.Subject))
                {
                    _mail.Subject = SendMailGetSubject(subject, true);
                }
                // A new subject line is written only when the subject changes, so repeated reports
                // with one subject share a heading.
                if (_lastSubject != subject)
                {
                    _sendMailBuilder.AppendLine();
                    _sendMailBuilder.AppendLine(subject);
                }
                _sendMailBuilder.AppendLine(body);
            }
            // Remembers the subject for the next call's heading check, including after a send.
            _lastSubject = subject;
        }

        public string SendMailGetSubject(string subject, bool andOthers = false)
        {
            return String.Format("{0}:{1}{2}",
                SendMailDisplayName,
                subject,
                andOthers ? "... (and others)" : "");
        }

        /// <summary>
        /// Serves both as the SMTP completion event and as a direct kick with null arguments; only
        /// one message is in flight at a time.
        /// </summary>
        void _client_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A direct call (null args) counts as success; a real completion reports its result
            // and frees the in-flight flag.
            var result = e == null || e.Error == null;
            if (e != null)
            {
                PublishMessage(result ? MsgType.Succeeded : MsgType.EMError, "Mail transmitted: {0}", result ? "OK" : e.Error.Message);
                _sendMailInProgress = false;
            }
            else if (_sendMailInProgress)
            {
                return;
            }
            // After a failed send the rest of the queue waits for the next kick or successful
            // completion.
            if (result && _sendMailQueue.Count > 0)
            {
                _sendMailInProgress = true;
                _client.SendAsync(_sendMailQueue.Dequeue(), DateTime.Now);
            }
        }

        public bool SendMailInProgress
        {
            get { return _sendMailInProgress; }
        }

        /// <summary>
        /// False before the first mail, since the queue is created lazily.
        /// </summary>
        public bool MailsInQueue
        {
            get { return _sendMailQueue != null && _sendMailQueue.Count > 0; }
        }
    }
}
