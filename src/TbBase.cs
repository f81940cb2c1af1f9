/*
 * Abstract base for testbenches. Static factories turn command-line arguments or a type name into
 * a concrete instance found by reflection. The instance then drives a temperature oven, runs
 * external processes, routes published messages through console and log filters, and backs up log
 * files. Oven control goes either through XML-RPC calls on OvenUri or, when OvenServerUseFileIO
 * holds, through plain text files served by a local python script that OvenServerRun starts and
 * OvenServerKill stops. A master and its clients coordinate over svn: each client commits a
 * ra<ClientID>.txt file and the master polls those files before changing the set point.
 * InitObservables must run before SubscribeToConsole, since the console subscription reads the
 * filtered stream it stores.
 */
#region using
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.Instruments;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
#endregion using

namespace OBDEREN.Testbench
{
    public abstract partial class TbBase : MessagePublisher, IDisposable
    {
        #region fields

        #region Oven

        /// <summary>
        /// if we are the master: looks for other clients and waits for them to report. until timeout.
        /// </summary>
        public bool OvenWaitForClients;
        /// <summary>
        /// Used as the working directory of processes started by RunPrcWait when not blank;
        /// otherwise the child inherits the current one.
        /// </summary>
        public string RunPrcWorkingDirectory;
        /// <summary>
        /// Set by RunPrcWait only when the process ends by itself; a run killed on cancellation
        /// leaves the previous code in place.
        /// </summary>
        public int RunPrcLastExitCode;

        /// <summary>
        /// Poll interval in milliseconds for the oven wait loops; their timeouts count OvenTimeout
        /// * 1000 / SleepTime steps, e.g. an OvenTimeout of 60 gives 20 steps.
        /// </summary>
        const int SleepTime = 3000;
        /// <summary>
        /// Raw flag behind OvenServerUseFileIO; the property also demands the three file paths and
        /// the file-IO delegate, so this flag alone does not enable file mode.
        /// </summary>
        private bool ovenServerUseFileIO_ = false;
        /// <summary>
        /// Handle of the python file-IO server; non-null means OvenFIOServerRun already started it,
        /// and OvenFIOServerKill resets it to null so it can be started again.
        /// </summary>
        private System.Diagnostics.Process _ovenPythonServer = null;
        
        #endregion Oven

        #region LogFile
        /// <summary>
        /// Raw backup folder; LogFileBackupPath adds the date subfolder on read when
        /// LogFileBackupPathAddDate is set.
        /// </summary>
        public string _logFileBackupPath;

        /// <summary>
        /// Passed as the delete flag by the BackupFiles(files, ...) and BackupFile overloads; the
        /// overloads taking an explicit delete argument use that argument instead.
        /// </summary>
        public bool LogFileDeleteAfterBackup;
        
        #endregion LogFile

        #region TB

        public bool ExecuteCommandsInitDone;
        public bool ExecuteCommandsDone;

        #endregion TB

        /// <summary>
        /// Read by both message filters on every message, so changing it takes effect without
        /// calling InitObservables again.
        /// </summary>
        public bool Verbose;
        /// <summary>
        /// With Verbose off, limits console output to errors, failures and warnings; the log file
        /// filter does not read it.
        /// </summary>
        public bool Silent;

        #region Loop
        public bool InfinitRun;
        public bool RandPeriodicRun;
        public bool QuikEval;
        public int OverallCycles;

        #endregion Loop

        public bool EnableExpert;
        
        #region LogFilters

        static IDisposable _toLogfileDisposable;

        /// <summary>
        /// Current console subscription; non-null means subscribed. Static, so one console
        /// subscription is shared by every TbBase instance.
        /// </summary>
        static IDisposable _toConsoleDisposable;

        /// <summary>
        /// Filtered streams built by InitObservables; static, so a later InitObservables call on
        /// any instance replaces them for all.
        /// </summary>
        static IObservable<BaseObsVal> _consoleObservable;
        static IObservable<BaseObsVal> _logfileObservable;

        #endregion LogFilters
        
        #endregion fields

        #region init
        /// <summary>
        /// Both placeholders take the same instrument name, so each generated line declares a
        /// variable named like the instrument and reads it from Tb.Instruments by that key.
        /// </summary>
        private const string CompileInstrTmpl = "var <!INSTR_NAME> = Tb.Instruments[\"<!INSTR_NAME>\"];\r\n";
        private Dictionary<string, IInstruments> _instruments;
        private Dictionary<string, MathConfig> _mathInstruments;
        private string[] _lastArgs;
        #endregion init

        #region data

        public bool _forceReconnect;

        #endregion data

        /// <summary>
        /// This method should return if this test failed.
        /// It is called before the log file is closed
        /// </summary>
        /// <param name="tbResult"></param>
        /// <returns></returns>
        public abstract bool CleanUp(bool tbResult);

        /// <summary>
        /// This method should return if this initialization failed.
        /// It is called directly at the beginning of the 'ExecuteCommands' method
        /// </summary>
        /// <returns></returns>
        public abstract bool InitDefault();

        public abstract void Init();

        #region static methods

        /// <summary>
        /// Tries to parse args into a TbBase
        /// </summary>
        /// <param name="args"></param>
        /// <param name="tbNamespace">e.g. OBDEREN.Testbench</param>
        /// <param name="tbAssemblies"></param>
        /// <returns>TbBase object or null if couldn't parse</returns>
        public static TbBase CreateTb(string[] args, string tbNamespace, IEnumerable<System.Reflection.Assembly> tbAssemblies)
        {
            #region help
            bool containsHelp;
            List<ParameterInfo> otherParameterInfos;

            IEnumerable<ParameterInfo> parameterInfos = GetParametersEnumerable(args, out containsHelp, out otherParameterInfos);
            #endregion help

            // The first TestbenchType value wins; without one the method returns null.
            string tbName = parameterInfos.Where(b => b.Name == Parameters.TestbenchType).Select(c => c.Value).FirstOrDefault();
            // Select is lazy, so each TbAssemblies entry is loaded only when the other overload's
            // loop reaches it, after the assemblies passed in.
            var assemblies = parameterInfos.Where(b => b.Name == Parameters.TbAssemblies).Select(c => ReflectionTools.LoadAssembly(c.Value));
            tbAssemblies = tbAssemblies.Concat(assemblies);

            // A blank name skips all lookups.
            if (!string.IsNullOrWhiteSpace(tbName))
            {
                return CreateTb(tbName, tbNamespace, tbAssemblies);
            }
            

            return null;
        }

        /// <summary>
        /// Trys to create a TB instance
        /// </summary>
        /// <param name="tbName"></param>
        /// <param name="tbNamespace">e.g. OBDEREN.Testbench"/></param>
        /// <param name="tbAssemblies"></param>
        /// <returns></returns>
        public static TbBase CreateTb(string tbName, string tbNamespace, IEnumerable<System.Reflection.Assembly> tbAssemblies)
        {
            // command line removes "" around a="Hallo Welt", hence arg[1] would be received with trailing "
            char quoteChar;
            // Strips matching quotes and surrounding spaces, so a quoted TbFoo becomes TbFoo.
            if (tbName.SurroundedByQuotationMarks(out quoteChar))
            {
                tbName = tbName.TrimQuotAndWhiteSpaces(quoteChar);
            }

            if (tbNamespace.SurroundedByQuotationMarks(out quoteChar))
            {
                tbNamespace = tbNamespace.TrimQuotAndWhiteSpaces(quoteChar);
            }

            var fullName = tbName;
            // A name already starting with the namespace is kept; otherwise TbFoo with namespace
            // OBDEREN.Testbench becomes OBDEREN.Testbench.TbFoo.
            if (!fullName.StartsWith(tbNamespace))
            {
                fullName = tbNamespace + "." + fullName;
            }

            foreach (var asm in tbAssemblies)
            {
                // Case-insensitive lookup that returns null instead of throwing when the name is
                // absent.
                Type tbType = asm.GetType(fullName, false, true);
                if(tbType == null)
                {
                    // Fallback for generic bases: a name such as Tb<Foo, Bar> becomes the tokens
                    // Tb, Foo and Bar, and the search looks for a type deriving from Tb`2 closed
                    // over Foo and Bar. The tokens come from tbName without the namespace.
                    var tokens = tbName.Split(new char[] { '<', ',', '>' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        tokens[i] = tokens[i].Trim();
                    }

                    foreach (var avType in asm.GetTypes())
                    {
                        Type baseType = avType.BaseType;
                        if (baseType == null) continue;
                        // The base type name is compared without its generic arity suffix, so Tb`2
                        // matches the token Tb.
                        if(baseType.Name.Split(new char[] { '`' })[0] != tokens[0])
                        {
                            continue;
                        }
                        
                        Type[] genericTypeArgs = baseType.GetGenericArguments();
                        // Arity must match. For a plain name with one token this needs a
                        // non-generic base, so a name that is not itself a type resolves to the
                        // first type in the assembly deriving from a class of that name.
                        if (genericTypeArgs.Length != tokens.Length - 1) continue;
                        bool argsMatch = true;
                        for (int i = 0; i < genericTypeArgs.Length; i++)
                        {
                            // Only simple type names are compared, so the namespaces of the
                            // generic arguments are not checked.
                            if (genericTypeArgs[i].Name != tokens[i + 1])
                            {
                                argsMatch = false;
                                break;
                            }
                        }

                        if(argsMatch)
                        {
                            tbType = avType;
                            break;
                        }
                    }

                    // Nothing matched in this assembly; the search tries the next one.
                    if(tbType == null)
                    {
                        continue;
                    }
                }
                // Only a public parameterless instance constructor qualifies; a type without one
                // is passed over and the search moves to the next assembly.
                var ctor = tbType.GetConstructor(new Type[] { });
                if (ctor != null)
                {
                    try
                    {
                        // A throwing constructor or a type that is not a TbBase lands in the
                        // catch, which prints the message and moves on to the next assembly.
                        return (TbBase)ctor.Invoke(new object[] { });
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
                }

            }

            // Null when no assembly yields a usable type.
            return null;
        }

        #endregion static methods

        #region Settings

        #region OvenFIO
        /// <summary>
        /// File mode has no activate command: only deactivation writes OFF to the command file,
        /// while ON is written by OvenFIOSetTemperature. Returns true in both cases.
        /// </summary>
        bool OvenFIOSetActive(bool active = true)
        {
            if (!active)
            {
                File.WriteAllText(OvenServerCmdFile, "OFF");
            }
            return true;
        }
        #endregion OvenFIO
        #region Oven
        public bool OvenSetActive(bool active = true)
        {
            PublishMessage(MsgType.Debug, String.Format("OvenSetActive:{0}", active));

            // Only the master drives the oven; clients report success without acting.
            if (!OvenMaster)
            {
                PublishMessage(MsgType.Status, "Nothing to do as we are a slave");
                return true;
            }
            if (OvenServerUseFileIO)
            {
                return OvenFIOSetActive(active);
            }

            if (!OvenCheckUri()) { return false; }
            // XML-RPC encodes booleans as 0 or 1, so the first boolean element counts as true when
            // it reads 1 or parses as true.
            XDocument result = XmlRpc.ExecMethod(OvenUri, "setActive", new object[] { active });
            bool[] boolean = result.Descendants("boolean").Select(el => el.Value.Trim() == "1" || bool.TryParse(el.Value, out var b) && b).ToArray();
            if (boolean.Length > 0)
            {
                return boolean[0];
            }
            // Without any boolean element the reply is logged and treated as failure.
            PublishMessage(MsgType.Error, "couldn't parse result: " + result);
            return false;
        }

        private bool OvenCheckUri()
        {
            // Valid only with a non-blank server name and a positive port; OvenUri itself is never
            // empty, so it cannot serve as the test.
            if (!(String.IsNullOrWhiteSpace(OvenServerName) || OvenServerPort <= 0))
            {
                return true;
            }
            PublishMessage(MsgType.Error, "OvenServerName and/or OvenServerPort isn't set (" + OvenUri + ")");
            return false;
        }
        #endregion Oven

        /// <summary>
        /// Set only by ReadHostName from the digits in the host name.
        /// </summary>
        public int ClientID
        {
            get { return _clientID; }
            private set { _clientID = value; }
        }
        public string ClientHostName { get; private set; }
        public string ReadHostName()
        {
            // Mono hosts use the hostname command, others HOSTNAME.EXE; RunPrcWait fails on any
            // stderr output or a non-zero exit code.
            if (RunPrcWait(IsRunningOnMono ? "hostname" : "HOSTNAME.EXE", null))
            {
                var std = RunPrcLastStdOut;
                if (!string.IsNullOrWhiteSpace(RunPrcLastErrOut))
                {
                    PublishMessage(MsgType.Error, "ReadHostName reported some error!");
                }

                if (!string.IsNullOrWhiteSpace(std))
                {
                    // Removes line breaks, since the captured output ends with one.
                    ClientHostName = std.Replace(System.Environment.NewLine, "");
                    int id;
                    // The digits left after removing the fixed prefix become the client id, e.g.
                    // that prefix followed by 3 gives ClientID 3; a name that leaves no number
                    // keeps the old id.
                    if (int.TryParse(ClientHostName.Replace("raspberrypi", ""), out id))
                    {
                        ClientID = id;
                    }
                    // Returns the host name even when no id could be parsed.
                    return ClientHostName;
                }
            }

            PublishMessage(MsgType.Error, "ReadHostName failed");
            return null;
        }

        #region SVN

        /// <summary>
        /// --accept mc keeps local changes on conflict, while the theirs variant takes the
        /// repository version; --no-auth-cache keeps the credentials from being stored.
        /// </summary>
        public string GetSvnUpdateMineArg(string path)
        {
            return "update " + QuoteArg(path) + " --accept mc --no-auth-cache --username " + QuoteArg(SvnUsername) + " --password " + QuoteArg(SvnPassword);
        }
        public string GetSvnUpdateTheirsArg(string path)
        {
            return "update " + QuoteArg(path) + " --accept tc --no-auth-cache --username " + QuoteArg(SvnUsername) + " --password " + QuoteArg(SvnPassword);
        }
        public string GetSvnCommitArg(string path)
        {
            // Commits with an empty log message.
            return "commit" + " " + QuoteArg(path) + " -m \"\" --no-auth-cache --username " + QuoteArg(SvnUsername) + " --password " + QuoteArg(SvnPassword);
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser: backslashes are doubled only
        /// before a quote or the closing quote. E.g. C:\dir\ becomes "C:\dir\\", a"b becomes
        /// "a\"b", and null becomes an empty quoted string.
        /// </summary>
        private static string QuoteArg(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var ch in value ?? string.Empty)
            {
                // Backslashes are held back until the next character shows whether they precede a
                // quote.
                if (ch == '\\') { backslashes++; continue; }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote.
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }
        
        public string SvnCommand { get { return IsRunningOnMono ? "svn" : "svn.exe"; } }
        public string PythonCmd { get { return IsRunningOnMono ? "python3" : "python.exe"; } }
        #endregion SVN

        /// <summary>
        /// used if OvenMaster==true and sent by Clients
        /// such that we can use time consuming post treatment procedures
        /// </summary>
        /// <param name="busy"></param>
        /// <param name="temp"></param>
        /// <returns></returns>
        public bool OvenClientBusy(bool busy, double temp)
        {
            // ClientID comes from the host name, so the host name is read first when still
            // unknown.
            if (string.IsNullOrWhiteSpace(ClientHostName))
                ReadHostName();
            // Each client owns ra<ClientID>.txt in the script folder, which OvenClientsWait on the
            // master reads.
            var file = Path.Combine(BackgrWorker.ScriptSearchPath, String.Format("ra{0}.txt", ClientID));

            var svn = SvnCommand;
            // Updates the script folder with the repository version winning any conflict, before
            // the file is written.
            var update = GetSvnUpdateTheirsArg(BackgrWorker.ScriptSearchPath);
            var commit = GetSvnCommitArg(file);
            bool result1 = RunPrcWait(svn, update);
            // Busy writes the temperature with one decimal in the current culture, e.g. 25 becomes
            // 25.0; not busy writes an empty file. The master compares this text exactly with its
            // own formatting of the target.
            File.WriteAllText(file, busy ? temp.ToString("F1") : "");

            // The commit runs even if the update failed; both results decide the return value.
            bool result2 = RunPrcWait(svn, commit);
            if (result1 && result2)
            {
                PublishMessage(MsgType.Debug, "OvenClientBusy: SVN commands successful");
            }
            else
            {
                PublishMessage(MsgType.Error, "OvenClientBusy: SVN commands failed!");
            }
            return result1 && result2;
        }

        #region run process and get outputs

        /// <summary>
        /// returns the StdOut of the last process started by 'RunPrcWait'
        /// </summary>
        public string RunPrcLastStdOut { get { return _runPrcStdStringBuilder.ToString(); } }

        /// <summary>
        /// returns the ErrOut of the last process started by 'RunPrcWait'
        /// </summary>
        public string RunPrcLastErrOut { get { return _runPrcErrStringBuilder.ToString(); } }


        /// <summary>
        /// gets the exitcode of the last process execution
        /// </summary>
        /// <returns></returns>
        public int RunPrcGetLastExitCode()
        {
            return RunPrcLastExitCode;
        }

        /// <summary>
        /// Called by RunPrcWait before each start; calling it directly discards the captured
        /// output.
        /// </summary>
        public void RunPrcClrLastStdErrOut()
        {
            _runPrcStdStringBuilder.Clear();
            _runPrcErrStringBuilder.Clear();
        }

        /// <summary>
        /// gets the outputs of the last process started by 'RunPrcWait'
        /// </summary>
        /// <param name="std"></param>
        /// <param name="err"></param>
        public void RunPrcWaitGetOutputs(out string std, out string err)
        {
            err = RunPrcLastErrOut;
            std = RunPrcLastStdOut;
        }

        public bool RunPrcWait(string cmd, string arguments)
        {
            // using disposes the process when the method returns, including on the kill path.
            using var prc = new System.Diagnostics.Process()
            {
                StartInfo = { FileName = cmd, Arguments = arguments, UseShellExecute = false,RedirectStandardError = true, RedirectStandardOutput = true},
            };
            // The handlers append each line to the shared builders and publish it, so output is
            // logged live as well as kept.
            prc.OutputDataReceived += prc_OutputDataReceived;
            prc.ErrorDataReceived += prc_ErrorDataReceived;


            if(!string.IsNullOrWhiteSpace(RunPrcWorkingDirectory))
            {
                prc.StartInfo.WorkingDirectory = RunPrcWorkingDirectory;
            }


            // Clears before the start so the builders hold only this run's lines.
            RunPrcClrLastStdErrOut();
            
            prc.Start();
            // Asynchronous reading drains both pipes while the loop below polls; reading only
            // after exit could block a child that fills a pipe.
            prc.BeginOutputReadLine();
            prc.BeginErrorReadLine();
            

            // Polls every 500 ms so a cancellation of the background worker is noticed while the
            // child runs.
            while (!prc.HasExited && !BackgrWorker.IsCancellationPending)
            {
                Thread.Sleep(500);
            }

            // Reached only on cancellation: the child is killed and the call fails, leaving
            // RunPrcLastExitCode unchanged.
            if (!prc.HasExited)
            {
                PublishMessage(MsgType.Error, "RunPrcWait: Will kill {0} now!", cmd);
                prc.Kill();
                return false;
            }

            // Lets the asynchronous readers take the rest of the output.
            prc.WaitForExit();
            RunPrcLastExitCode = prc.ExitCode;
            var errorOutput = RunPrcLastErrOut;
            // Any stderr line counts as failure even with exit code 0; success needs both no
            // stderr and exit code 0.
            bool retValue = string.IsNullOrEmpty(errorOutput);
            // Masks the password in the log by replacing the exact quoted form that the svn
            // argument builders insert.
            var loggedArguments = string.IsNullOrEmpty(SvnPassword) || arguments == null ? arguments : arguments.Replace(QuoteArg(SvnPassword), "\"***\"");
            PublishMessage(retValue ? MsgType.Debug : MsgType.Error, String.Format("RunPrcWait(cmd:{0}, args:{1}) {2}", cmd, loggedArguments, retValue ? "Succeeded!" : String.Format("Execution failed:{0}", errorOutput)));
            return retValue && RunPrcLastExitCode == 0;
        }

        private void prc_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Null arrives when the stream closes and empty lines carry nothing, so both are
            // skipped.
            if (string.IsNullOrEmpty(e.Data)) return;
            var output = e.Data;
            _runPrcErrStringBuilder.AppendLine(output);
            // Each stderr line is published as an error at once; RunPrcWait also reports the
            // collected text.
            PublishMessage(MsgType.Error, output);
        }

        private void prc_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            var output = e.Data;
            _runPrcStdStringBuilder.AppendLine(output);
            PublishMessage(MsgType.Debug, output);
        }
        #endregion run process and get outputs

        public bool OvenClientsWait(double temp)
        {
            PublishMessage(MsgType.Debug, "wait for all clients to request next temperature " + temp.ToString() + " dC");
            var path = BackgrWorker.ScriptSearchPath;
            var svn = SvnCommand;
            var update = GetSvnUpdateTheirsArg(path);
            // Number of poll rounds, e.g. an OvenTimeout of 60 allows 20 rounds with 19 sleeps of
            // 3 s between them.
            int timeOut = (int)Math.Ceiling(OvenTimeout * 1000 / SleepTime);
            // Formatted the same way clients write it in OvenClientBusy, so string equality means
            // a client has requested this temperature.
            var tempstr = temp.ToString("F1");
            while (!BackgrWorker.IsCancellationPending)
            {
                // An svn failure ends the wait at once rather than counting against the timeout.
                bool update_ok = RunPrcWait(svn, update);
                if (!update_ok)
                {
                    PublishMessage(MsgType.Error, "OvenClientsWait: SVN command failed!");
                    return false;
                }

                // Checks ra0.txt to ra8.txt, skipping the master's own file; missing files count
                // as ready, while a file holding any other text, including an empty one, blocks.
                for (int i = 0; i < 9; i++)
                {
                    if (i == ClientID) continue;
                    var name = String.Format("ra{0}.txt", i);
                    var fileName = Path.Combine(BackgrWorker.ScriptSearchPath, name);
                    if (File.Exists(fileName))
                    {
                        var str = File.ReadAllText(fileName);
                        if (tempstr != str)
                        {
                            PublishMessage(MsgType.Debug, "Client " + name + " is still running on " + str + " dC");
                            // Reuses the flag to mark not ready, so the timeout branch runs.
                            update_ok = false; // wait again until client is free
                            break;
                        }
                    }
                }
                if (update_ok)
                {
                    PublishMessage(MsgType.Debug, "OvenClientsWait ok!");
                    return true;
                }
                timeOut--;
                if (timeOut > 0)
                {
                    SleepSilent(SleepTime);
                }
                else
                {
                    PublishMessage(MsgType.Error, "OvenWaitForClients: time out");
                    return false;
                }

            }
            // Reached only when the background worker requests cancellation.
            PublishMessage(MsgType.Error, "OvenWaitForClients: Interrupt by user");
            return false;
        }

        /// <summary>
        /// The OvenServerUseFileIO setter assigns OvenFIOSetTemperature here and the getter
        /// compares against it, so pointing it elsewhere turns file mode off.
        /// </summary>
        public Func<double, bool, bool> OvenFuncSetTemperature { get; set; }

        #region Oven
        private bool OvenFIOSetTemperature(double temp, bool wait = false)
        {
            // Only the master writes the set point, in invariant culture with a dot decimal, and
            // switches the oven on; clients only wait.
            if (OvenMaster)
            {
                PublishMessage(MsgType.Status, "Master: set desired temp.");
                File.WriteAllText(OvenServerTempsSetFile, temp.ToString(System.Globalization.CultureInfo.InvariantCulture));
                File.WriteAllText(OvenServerCmdFile, "ON");
            }
            int timeOut = (int)Math.Ceiling(OvenTimeout * 1000 / SleepTime);
            // Waits only when asked, polling every 3 s until the reading is within
            // OvenAllowedAbsSetErr; with an OvenTimeout of 60 the 20th sleep without reaching it
            // ends in failure.
            while (wait && Math.Abs(OvenGetTemperature() - temp) > OvenAllowedAbsSetErr && !BackgrWorker.IsCancellationPending)
            {
                SleepSilent(SleepTime);
                timeOut--;
                if (timeOut <= 0)
                {
                    PublishMessage(MsgType.Error, "OvenSetTemperature: timeout" + temp.ToString());
                    return false;
                }
            }
            return true;
        }

        public bool OvenSetTemperature(double temp, bool wait = false, double sleepAfterSec = 10.0)
        {
            PublishMessage(MsgType.Debug, "OvenSetTemperature:" + temp.ToString() + " dC");
            // The master holds the change until all clients request the same temperature.
            if (OvenMaster && OvenWaitForClients)
            {
                OvenClientsWait(temp);
            }
            if (OvenServerUseFileIO)
            {
                var ret_val = OvenFIOSetTemperature(temp, wait);
                if (ret_val)
                {
                    SleepSeconds(sleepAfterSec); // Intentional delay. Set point possibly generated too fast otherwise.
                }
                return ret_val;
            }
            if (!OvenCheckUri()) { return false; }

            // The wait flag is passed to the server rather than handled here.
            XDocument result = XmlRpc.ExecMethod(OvenUri, "setTemperature", new object[] { temp, wait});
            bool[] boolean = result.Descendants("boolean").Select(el => el.Value.Trim() == "1" || bool.TryParse(el.Value, out var b) && b).ToArray();
            // The delay runs whenever a boolean came back, whether it reports success or not.
            if (boolean.Length > 0)
            {
                SleepSeconds(sleepAfterSec); // Intentional delay. Set point possibly generated too fast otherwise.
                return boolean[0];
            }
            PublishMessage(MsgType.Error, "couldn't parse result: " + result);
            return false;
        }

        public double OvenAllowedAbsSetErr { get { return _ovenAllowedAbsSetErr; } set { _ovenAllowedAbsSetErr = value; } }

        private double OvenFIOGetTemperature()
        {
            // Throws if the file is missing; OvenFIOServerRun empties this file before starting
            // the server.
            var readlines = File.ReadAllLines(OvenServerTempsGetFile);
            if (readlines.Length > 0)
            {
                // Only the last line of the file is used. Its decimal separator is a dot.
                var last = Double.Parse(readlines.Last(), System.Globalization.CultureInfo.InvariantCulture);
                PublishMessage(MsgType.Debug, "OvenGetTemperature: " + last.ToString() + " dC");
                return last;
            }
            PublishMessage(MsgType.Status, "OvenGetTemperature, couldn't read " + OvenServerTempsGetFile);
            // An empty file yields -1000.0 instead of a reading.
            return -1000.0;
        }

        public double OvenGetTemperature()
        {
            if (OvenServerUseFileIO)
            {
                return OvenFIOGetTemperature();
            }
            // A missing server address yields NaN.
            if (!OvenCheckUri()) { PublishMessage(MsgType.Error, "OvenGetTemperature failed"); return double.NaN; }
            XDocument result = XmlRpc.ExecMethod(OvenUri, "temperature", new object[] { });
            // Parsed with the invariant culture since XML-RPC writes doubles with a dot; the first
            // double element is the reading.
            double[] temperatures = result.Descendants("double").Select(el => Double.Parse(el.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (temperatures.Length > 0)
            {
                PublishMessage(MsgType.Debug, "OvenGetTemperature: " + temperatures[0].ToString() + " dC");
                return temperatures[0];
            }
            PublishMessage(MsgType.Error, "couldn't parse result: " + result);
            // An answer without any double yields 0.
            return 0;
        }
        public string OvenUri
        {
            get
            {
                return "http://" + OvenServerName + ":" + OvenServerPort;
            }
            set
            {
                var tokens = value.Split(new string[] { @"http://", @":" }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2)
                {
                    PublishMessage(MsgType.Error, "wrong format, use http://[servername]:[serverport], got: " + value);
                    return;
                }
                OvenServerName = tokens[0];
                OvenServerPort = Int32.Parse(tokens[1]);
            }
        }
        public string OvenServerName { get; set; }
        public int OvenServerPort { get; set; }
        public string OvenServerTempsGetFile { get; set; }
        public string OvenServerTempsSetFile { get; set; }
        public string OvenServerCmdFile { get; set; }
        public bool OvenServerUseFileIO
        {
            get
            {
                // File mode needs the flag, all three file paths and the delegate still bound to
                // this instance's OvenFIOSetTemperature; delegate equality compares target and
                // method, so a delegate for another instance or method fails the test.
                return ovenServerUseFileIO_ && !String.IsNullOrWhiteSpace(OvenServerTempsGetFile) && !String.IsNullOrWhiteSpace(OvenServerTempsSetFile) && !String.IsNullOrWhiteSpace(OvenServerCmdFile) && OvenFuncSetTemperature == new Func<double, bool, bool>(OvenFIOSetTemperature);
            }
            set
            {
                if (value)
                {
                    // Turning file mode off leaves the delegate as it is; the cleared flag alone
                    // makes the getter false.
                    OvenFuncSetTemperature = OvenFIOSetTemperature;
                }
                ovenServerUseFileIO_ = value;
            }
        }
        private void OvenFIOServerRun()
        {
            if (_ovenPythonServer == null)
            {
                // Resets the reading file and switches the oven off before starting the server.
                File.WriteAllText(OvenServerTempsGetFile, "");
                File.WriteAllText(OvenServerCmdFile, "OFF");
                // Starts t_mgt.py relative to the current working directory; a second call does
                // nothing while the handle is kept.
                _ovenPythonServer = System.Diagnostics.Process.Start(PythonCmd, @"t_mgt.py");
                if (_ovenPythonServer != null)
                {
                    PublishMessage(MsgType.Debug, "python server for file IO interface to control oven started, ID=" + _ovenPythonServer.Id);
                }
                else
                {
                    PublishMessage(MsgType.Error, "python server couldn't be started");
                }
            }
            else
            {
                PublishMessage(MsgType.Debug, "python server already running");
            }
        }
        public void OvenServerRun()
        {
            // Does nothing unless file mode is fully configured; XML-RPC mode starts nothing here.
            if (OvenServerUseFileIO)
            {
                OvenFIOServerRun();
            }
        }
        private void OvenFIOServerKill()
        {
            if (_ovenPythonServer != null)
            {
                if (!_ovenPythonServer.HasExited)
                {
                    _ovenPythonServer.Kill();
                }
                // Disposed and cleared so OvenFIOServerRun can start a fresh server.
                _ovenPythonServer.Dispose();
                _ovenPythonServer = null;
            }
            else
            {
                PublishMessage(MsgType.Status, "OvenServerKill: Python server not running, nothing to do.");
            }
        }
        public void OvenServerKill()
        {
            // Does nothing unless file mode is fully configured, matching OvenServerRun.
            if (OvenServerUseFileIO)
            {
                OvenFIOServerKill();
            }
        }
        #endregion Oven

        #endregion Settings

        /// <summary>
        /// Gets the usage instructions
        /// </summary>
        /// <returns></returns>
        public static string GetUsage()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Usage:");
            sb.Append(AppDomain.CurrentDomain.FriendlyName + " ");
            // TestbenchType comes first as the only required parameter; the rest are listed in
            // brackets as optional.
            sb.Append(Parameters.TestbenchType.ToString() + "=<TbMunduinoOBDEREN2947_8_9 or TbDC590OBDEREN2947_8_9> [");

            var pNames = System.Enum.GetNames(typeof(Parameters)).ToList();
            pNames.Remove(Parameters.TestbenchType.ToString());

            foreach (var pName in pNames)
            {
                sb.Append(pName + "=... ");
            }
            sb.AppendLine("]");
            sb.AppendLine();
            sb.AppendLine("everything within [] is optional");
            sb.AppendLine();
            sb.AppendLine("Parameter description:");
            // Adds one line for each entry in ParamDescr.
            foreach (var kvp in ParamDescr)
            {
                sb.AppendLine(kvp.Key.ToString() + ": " + kvp.Value);
            }

            sb.AppendLine();
            sb.AppendLine("Any parameter may be specified by an environment variable named OBDEREN_<PARAMETER_NAME> (case in-sensitive). For example OBDEREN_ScriptPath");
            sb.AppendLine();
            sb.AppendLine("Example:");
            sb.AppendLine();
            sb.AppendLine(AppDomain.CurrentDomain.FriendlyName + " TestbenchType=TbMunduinoOBDEREN2947_8_9 TimeStamp=true Silent=false Verbose=false ScriptPath=\"C:\\Users\\Documents\\scripts\"");

            return sb.ToString();
        }

        public bool IsConsoleSubscription { get { return _toConsoleDisposable != null; } }

        #region Observable
        /// <summary>
        /// This method initializes all observables
        /// </summary>
        public void InitObservables()
        {
            // The testbench must publish into the same stream the background worker owns;
            // otherwise it throws before any filter is built.
            if(Observable != BackgrWorker.Observable)
            {
                throw new Exception("Mismatch between Observable of background worker and testbench");
            }

            SetObserv(BackgrWorker.Observable, BackgrWorker.Observer);
            var consoleObsMixed = BackgrWorker.Observable;
            
            // Console filter: Verbose shows everything; otherwise verbose messages are dropped,
            // and with Silent set only errors, failures and warnings pass. E.g. a status message
            // shows unless Verbose is off and Silent is on.
            _consoleObservable = consoleObsMixed
                                        .Cast<BaseObsVal>()
                                        .Where(
                                                (obsval) =>
                                                    {
                                                        return Verbose ||
                                                               (!obsval.IsVerbose() &&
                                                                (!Silent || obsval.IsErrorOrFailureOrWarning()));
                                                    });
            // The log filter keeps every non-verbose message regardless of Silent.
            _logfileObservable = consoleObsMixed.Cast<BaseObsVal>().Where((obsval) => Verbose || !obsval.IsVerbose());
        }

        #endregion Observable

        #region Console Suscription

        /// <summary>
        /// Subscibe to Observable and write channel 1 and 2 content to console
        /// </summary>
        public void SubscribeToConsole()
        {
            // Uses the TimeStamp setting to choose the format.
            SubscribeToConsole(TimeStamp);
        }

        /// <summary>
        /// Subscibe to Observable and write channel 1 and 2 content to console
        /// </summary>
        public void SubscribeToConsole(bool timestamp)
        {
            // A second call does nothing, so the format chosen first stays until
            // UnSubscribeConsole.
            if (IsConsoleSubscription) { return; }
            if (timestamp)
            {
                // Needs InitObservables to have run, since _consoleObservable is set only there.
                _toConsoleDisposable = _consoleObservable.Subscribe(x =>
                {
                    System.Console.WriteLine(x.ToString(BaseObsVal.StringFormat.WithTimeStamp));
                });
            }
            else
            {
                _toConsoleDisposable = _consoleObservable.Subscribe(x =>
                {
                    System.Console.WriteLine(x.ToString(BaseObsVal.StringFormat.WithoutTimeStamp));
                });
            }
            // Added to CompDisposable so it is disposed along with the other subscriptions.
            CompDisposable.Add(_toConsoleDisposable);
        }

        /// <summary>
        /// Unsubscribe the console from the Observable
        /// </summary>
        public void UnSubscribeConsole()
        {
            if (!IsConsoleSubscription) { return; }
            // Disposed and removed, then cleared so a later SubscribeToConsole can subscribe
            // again.
            _toConsoleDisposable.Dispose();
            CompDisposable.Remove(_toConsoleDisposable);
            _toConsoleDisposable = null;
        }

        #endregion Console Suscription

        #region Helper

        /// <summary>
        /// The backup path of the log file.
        /// If 'LogFileBackupPathAddDate' is set then the path additionally contains a subfolder of the current date
        /// If this path is not set this property returns null.
        /// </summary>
        public string LogFileBackupPath
        {
            // Each read uses DateTime.Now for a yyyyMMdd subfolder, so a run that passes midnight
            // gets a new folder; a blank base is returned as is, without a date folder.
            get { return (LogFileBackupPathAddDate && !string.IsNullOrWhiteSpace(_logFileBackupPath)) ? Path.Combine(_logFileBackupPath, String.Format("{0:yyyyMMdd}", DateTime.Now)) : _logFileBackupPath; }
            set { _logFileBackupPath = value; }
        }

        public string GenerateFilenameWithPrefix(string name)
        {
           // Adds CurrentLogPrefixInclDate to the name through the base implementation.
           return base.GenerateFilenameWithPrefix(name, CurrentLogPrefixInclDate);
        }


        public string CopyFile(string sourceFileName, string destFileName, bool overwrite)
        {
            // Same as the base copy, with LogPath supplied as its extra argument.
            return base.CopyFile(sourceFileName, destFileName, overwrite, LogPath);
        }

        /// <summary>
        /// Backups the given files.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="destAutoRename"></param>
        /// <returns></returns>
        public bool BackupFiles(IEnumerable<string> files, bool destAutoRename)
        {
            // Uses LogFileDeleteAfterBackup as the delete flag and passes the zip setting and the
            // current log file to the base.
            return base.BackupFiles(files, LogFileBackupPath, destAutoRename, LogFileZippedBackup, LogFileDeleteAfterBackup,CurrentLogFile);
        }

        /// <summary>
        /// Backup all log-files from the running script directory to the 'LogFileBackup.Path' if set. delete if wanted.
        /// </summary>
        /// <param name="delete"></param>
        /// <returns></returns>
        public bool BackupFiles(bool delete)
        {
            // Collects every *.log file in the script folder, with auto-rename off.
            return base.BackupFiles("*.log", BackgrWorker.ScriptSearchPath, LogFileBackupPath, false, LogFileZippedBackup, delete, CurrentLogFile);
        }

        /// <summary>
        /// Backups all files.
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <param name="searchDirectory"></param>
        /// <param name="destAutoRename"></param>
        /// <param name="delete"></param>
        /// <returns></returns>
        public bool BackupFiles(string searchPattern, string searchDirectory, bool destAutoRename, bool delete)
        {
            return base.BackupFiles(searchPattern, searchDirectory, LogFileBackupPath, destAutoRename, LogFileZippedBackup, delete, CurrentLogFile);
        }

        /// <summary>
        /// Backups all files.
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <param name="destAutoRename"></param>
        /// <param name="delete"></param>
        /// <returns></returns>
        public bool BackupFiles(string searchPattern, bool destAutoRename, bool delete)
        {           
            // Falls back to the application folder only when ScriptSearchPath is null; an empty
            // string is passed on.
            var searchDirectory = BackgrWorker.ScriptSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
            return BackupFiles(searchPattern, searchDirectory, destAutoRename, delete);
        }

        #endregion Helper

        /// <summary>
        /// Backups the given file from the current file branch to <see cref="LogFileBackupPath"/> if set.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="destAutoRename"></param>
        /// <returns></returns>
        public string BackupFile(string path,bool destAutoRename)
        {
            // Single-file variant using LogFileDeleteAfterBackup and the zip setting like the list
            // overload, returning the base result unchanged.
            return base.BackupFile(path, LogFileBackupPath, destAutoRename, LogFileZippedBackup, LogFileDeleteAfterBackup);
        }


    }
}
