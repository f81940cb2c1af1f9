// Replacement for the maker's messaging library (OBDEREN.Observables.Messaging): the base of every
// publisher, with the message history, the sleep helpers and the file helpers of the log files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Background;

namespace OBDEREN.Observables.Messaging
{
    public class MessagePublisher : TextWriter, IMessagePublisher
    {
        const int HistoryLength = 1000;
        static readonly Queue<string> History = new Queue<string>();

        public static QueuedBackgroundWorker BckWorker { get; set; }

        /// <summary> True off Windows, where the unix commands (hostname, svn, python3) are used. </summary>
        public static bool IsRunningOnMono => !OperatingSystem.IsWindows();

        public override Encoding Encoding => Encoding.UTF8;

        public IObservable<ObsVal<object, object>> Observable { get; private set; }
        public IObserver<ObsVal<object, object>> Observer { get; private set; }
        public bool IsObserved => Observer != null;

        public event EventHandler<IObserver<ObsVal<object, object>>> ObserverCreatedEvent;

        public void SetObserv(IObservable<ObsVal<object, object>> observable, IObserver<ObsVal<object, object>> observer)
        {
            var created = Observer == null && observer != null;
            Observable = observable;
            Observer = observer;
            if (created)
                ObserverCreatedEvent?.Invoke(this, observer);
        }

        /// <summary> The text is formatted only when arguments are given. </summary>
        public void PublishMessage(MsgType type, string format, params object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Publish(new ObsVal<object, object>(type, type, text, text));
        }

        public void PublishMessage(string name, object value)
        {
            Publish(new ObsVal<object, object>(MsgType.Information, name, value, $"{name} = {value}"));
        }

        void Publish(ObsVal<object, object> val)
        {
            lock (History)
            {
                History.Enqueue(val.ToString(BaseObsVal.StringFormat.WithTimeStamp));
                if (History.Count > HistoryLength)
                    History.Dequeue();
            }
            Observer?.OnNext(val);
        }

        public string[] GetPublishMessageHistory()
        {
            lock (History)
                return History.ToArray();
        }

        /// <summary> Sleeps, ending early when the worker's current item is cancelled. </summary>
        public void SleepSilent(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end && !(BckWorker?.IsCancellationPending ?? false))
                Thread.Sleep((int)Math.Max(1, Math.Min(100, (end - DateTime.Now).TotalMilliseconds)));
        }

        public void SleepSeconds(double s)
        {
            SleepSilent((int)(s * 1000));
        }

        /// <summary> "dir/data.csv" with prefix "P" gives "dir/P_data.csv". </summary>
        public string GenerateFilenameWithPrefix(string name, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
                return name;
            return Path.Combine(Path.GetDirectoryName(name) ?? "", prefix + "_" + Path.GetFileName(name));
        }

        /// <summary>
        /// Copies a file; a relative destination is taken from defaultDir, a folder gets the source's
        /// name. Returns the destination, or null after an error message.
        /// </summary>
        public string CopyFile(string sourceFileName, string destFileName, bool overwrite, string defaultDir)
        {
            try
            {
                var dest = Path.IsPathRooted(destFileName) ? destFileName : Path.Combine(defaultDir ?? "", destFileName);
                if (Directory.Exists(dest))
                    dest = Path.Combine(dest, Path.GetFileName(sourceFileName));
                File.Copy(sourceFileName, dest, overwrite);
                PublishMessage(MsgType.Debug, "CopyFile: {0} copied to {1}", sourceFileName, dest);
                return dest;
            }
            catch (Exception ex)
            {
                PublishMessage(MsgType.Error, "CopyFile: " + ex.CombineAllExceptions());
                return null;
            }
        }

        /// <summary>
        /// Copies path into backupPath (gzip to "name.gz" when zipped; "name_1.ext" and so on when
        /// autoRename and the name is taken) and deletes the source when delete is set. Returns the
        /// backup file, or null after an error message.
        /// </summary>
        public string BackupFile(string path, string backupPath, bool autoRename, bool zipped, bool delete)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(backupPath))
                    throw new ArgumentException("no backup path set");
                Directory.CreateDirectory(backupPath);
                var name = Path.GetFileName(path);
                var ext = zipped ? ".gz" : "";
                var dest = Path.Combine(backupPath, name + ext);
                for (var i = 1; autoRename && File.Exists(dest); i++)
                    dest = Path.Combine(backupPath, $"{Path.GetFileNameWithoutExtension(name)}_{i}{Path.GetExtension(name)}{ext}");
                if (zipped)
                {
                    using (var src = File.OpenRead(path))
                    using (var gz = new GZipStream(File.Create(dest), CompressionLevel.Optimal))
                        src.CopyTo(gz);
                }
                else
                {
                    File.Copy(path, dest, !autoRename);
                }
                if (delete)
                    File.Delete(path);
                PublishMessage(MsgType.Debug, "BackupFile: {0} saved as {1}", path, dest);
                return dest;
            }
            catch (Exception ex)
            {
                PublishMessage(MsgType.Error, "BackupFile: {0} couldn't be saved: {1}", path, ex.CombineAllExceptions());
                return null;
            }
        }

        /// <summary> Backs up every file but the one being logged to; true when all were saved. </summary>
        public bool BackupFiles(IEnumerable<string> files, string backupPath, bool autoRename, bool zipped, bool delete, string currentLogFile)
        {
            var result = true;
            foreach (var file in files)
            {
                if (currentLogFile != null && Path.GetFullPath(file) == Path.GetFullPath(currentLogFile))
                    continue;
                result &= BackupFile(file, backupPath, autoRename, zipped, delete) != null;
            }
            return result;
        }

        /// <summary> Without a search directory the folder the program was started in is searched. </summary>
        public bool BackupFiles(string searchPattern, string searchDirectory, string backupPath, bool autoRename, bool zipped, bool delete, string currentLogFile)
        {
            return BackupFiles(Directory.GetFiles(searchDirectory ?? Directory.GetCurrentDirectory(), searchPattern), backupPath, autoRename, zipped, delete, currentLogFile);
        }

        /// <summary> Publishes the items one a line and returns that text. </summary>
        public string ReportList(IEnumerable items)
        {
            var text = string.Join(Environment.NewLine, items.Cast<object>());
            PublishMessage(MsgType.Information, text);
            return text;
        }
    }
}
