// Replacement for the maker's background library (OBDEREN.Observables.Background): one worker
// thread running queued actions and C# test scripts (Roslyn scripting) strictly in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Observables.Background
{
    /// <summary> What a script sees besides its own code: the execution objects and the kept variables. </summary>
    public class ScriptGlobals
    {
        public Dictionary<string, object> ExecutionObjects;
        public Dictionary<string, object> ScriptVariables;
    }

    public class QueuedBackgroundWorker : IDisposable
    {
        static readonly Regex DefineLine = new Regex(@"^[ \t]*#define[ \t]+(\w+)[ \t\r]*$", RegexOptions.Multiline);
        static readonly Dictionary<string, MetadataReference> References = new Dictionary<string, MetadataReference>();

        readonly LinkedList<Action> _queue = new LinkedList<Action>();
        readonly Dictionary<string, object> _execObjects = new Dictionary<string, object>();
        readonly Dictionary<string, (Type Type, object Value)> _vars = new Dictionary<string, (Type Type, object Value)>();
        readonly object _scriptLock = new object();
        readonly Thread _thread;
        LinkedListNode<Action> _insertAfter;
        long _itemCount;
        bool _running, _disposed;
        volatile bool _cancel, _failure;

        public QueuedBackgroundWorker()
        {
            var subject = new Subject<ObsVal<object, object>>();
            Mp = new MessagePublisher();
            Mp.SetObserv(subject.AsObservable(), System.Reactive.Observer.Synchronize(subject));
            _thread = new Thread(Loop) { IsBackground = true, Name = nameof(QueuedBackgroundWorker) };
            _thread.Start();
        }

        public MessagePublisher Mp { get; }
        public IObservable<ObsVal<object, object>> Observable => Mp.Observable;
        public IObserver<ObsVal<object, object>> Observer => Mp.Observer;
        public bool IsObserved => Mp.IsObserved;

        /// <summary> Code put before each script, after the execution objects are declared. </summary>
        public string SpecialVars { get; set; }

        /// <summary> The symbols of every #define run so far; each script is compiled with them. </summary>
        public ISet<string> Defines { get; } = new SortedSet<string>();

        public string ScriptSearchPath { get; set; }

        public IEnumerable<string> ScriptSearchPathEnum
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ScriptSearchPath))
                    yield return ScriptSearchPath;
                yield return Directory.GetCurrentDirectory();
            }
        }

        public object LastReturn { get; private set; }
        public bool IsScriptingScopeAvailable { get; private set; }
        public bool IsRepeating { get; private set; }
        public bool IsCancellationPending => _cancel;
        public object UserCancel { get; set; }
        public bool IsUserCancel => UserCancel is bool b && b;

        /// <summary> True while an item runs or waits in the queue. </summary>
        public bool IsBusy
        {
            get { lock (_queue) return _running || _queue.Count > 0; }
        }

        public string GetBestAppFolder()
        {
            return AppContext.BaseDirectory;
        }

        #region queue

        void Loop()
        {
            while (true)
            {
                Action item;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_disposed)
                    {
                        _running = false;
                        _cancel = false;
                        Monitor.PulseAll(_queue);
                        Monitor.Wait(_queue);
                    }
                    if (_disposed)
                        return;
                    item = _queue.First.Value;
                    _queue.RemoveFirst();
                    _running = true;
                    _insertAfter = null;
                    _cancel = false;
                    _itemCount++;
                    IsRepeating = false;
                }
                try
                {
                    item();
                }
                catch (Exception ex)
                {
                    Mp.PublishMessage(MsgType.Error, "QueuedBackgroundWorker: " + ex.CombineAllExceptions());
                }
            }
        }

        void Enqueue(Action action, bool next = false)
        {
            lock (_queue)
            {
                if (!next)
                    _queue.AddLast(action);
                else
                    _insertAfter = _insertAfter == null ? _queue.AddFirst(action) : _queue.AddAfter(_insertAfter, action);
                Monitor.PulseAll(_queue);
            }
        }

        public void EnqueueAction(Action action)
        {
            Enqueue(action);
        }

        public void EnqueueActionRun(Action action)
        {
            Enqueue(action);
        }

        /// <summary>
        /// Queues a script, given as code or as a file (false when the file isn't found). After
        /// each run testResult gets whether it passed; a periodic run repeats while that returns
        /// true. closing runs last.
        /// </summary>
        public bool EnqueueRunFromFile(string text, bool isCode, Action closing = null, Func<bool, bool> testResult = null, bool periodic = false)
        {
            var file = text;
            if (!isCode && !FindOrReport(ref file))
                return false;
            Enqueue(() => RunScript(isCode ? text : null, isCode ? null : file, closing, testResult, periodic));
            return true;
        }

        /// <summary> The file runs next, before what is queued. </summary>
        public bool AddFileToStream(string path)
        {
            var file = path;
            if (!FindOrReport(ref file))
                return false;
            Enqueue(() => RunScript(null, file, null, null, false), true);
            return true;
        }

        void RunScript(string code, string file, Action closing, Func<bool, bool> testResult, bool periodic)
        {
            UserCancel = null;
            bool again;
            do
            {
                _failure = false;
                if (file != null)
                    Mp.PublishMessage(MsgType.Information, "Run file {0}", file);
                var passed = Execute(file != null ? File.ReadAllText(file) : code, file ?? "Exec") && !_failure;
                // A stopped run will not repeat, so testResult sees it as the last one.
                IsRepeating = periodic && !_cancel;
                again = testResult != null && testResult(passed) && periodic && !_cancel;
            } while (again);
            IsRepeating = false;
            closing?.Invoke();
        }

        public void ClearQueueCancelAsync()
        {
            lock (_queue)
            {
                _queue.Clear();
                _insertAfter = null;
                _cancel = _running;
                UserCancel = true;
            }
        }

        public void CancelCurrent(bool wait)
        {
            long item;
            lock (_queue)
            {
                _cancel = _running;
                UserCancel = true;
                item = _itemCount;
                while (wait && _running && _itemCount == item && Thread.CurrentThread != _thread)
                    Monitor.Wait(_queue, 100);
            }
        }

        public void SetFailure()
        {
            _failure = true;
        }

        public void ResetFailure()
        {
            _failure = false;
        }

        public bool LookForFile(ref string file)
        {
            if (string.IsNullOrWhiteSpace(file))
                return false;
            var found = file.SearchForFile(ScriptSearchPathEnum);
            if (!File.Exists(found))
                return false;
            file = Path.GetFullPath(found);
            return true;
        }

        bool FindOrReport(ref string file)
        {
            var given = file;
            if (LookForFile(ref file))
                return true;
            Mp.PublishMessage(MsgType.Error, "File {0} not found!", given);
            return false;
        }

        #endregion

        #region scripting

        public void AddExecutionObject(string tag, object obj)
        {
            lock (_execObjects)
                _execObjects[tag] = obj;
        }

        public void RemoveExecutionObject(string tag)
        {
            lock (_execObjects)
                _execObjects.Remove(tag);
        }

        public object GetVar(string name)
        {
            lock (_scriptLock)
                return _vars.TryGetValue(name, out var v) ? v.Value : null;
        }

        /// <summary> Runs the code now, on the caller's thread. </summary>
        public object Expr(string code, string language, bool async)
        {
            return Eval(code);
        }

        public object Eval(string code)
        {
            return Execute(code, "Eval") ? LastReturn : null;
        }

        /// <summary>
        /// Runs code in the kept scope; compile errors and exceptions are published as errors and
        /// give false.
        /// </summary>
        bool Execute(string code, string name)
        {
            lock (_scriptLock)
            {
                try
                {
                    var body = DefineLine.Replace(code, m =>
                    {
                        Defines.Add(m.Groups[1].Value);
                        return "";
                    });
                    Dictionary<string, object> objs;
                    lock (_execObjects)
                        objs = new Dictionary<string, object>(_execObjects);
                    var vars = _vars.Where(v => !objs.ContainsKey(v.Key)).ToDictionary(v => v.Key, v => v.Value.Value);
                    var options = Options(objs.Values);
                    var globals = new ScriptGlobals { ExecutionObjects = objs, ScriptVariables = vars };
                    var objDecls = string.Concat(objs.Select(o => Declaration(o.Key, RuntimeType(o.Value), nameof(ScriptGlobals.ExecutionObjects))));
                    var varDecls = string.Concat(vars.Select(v => Declaration(v.Key, _vars[v.Key].Type, nameof(ScriptGlobals.ScriptVariables))));

                    var state = CSharpScript.RunAsync(objDecls + varDecls, options, globals, typeof(ScriptGlobals)).GetAwaiter().GetResult();
                    if (!string.IsNullOrWhiteSpace(SpecialVars))
                        state = state.ContinueWithAsync(SpecialVars, options).GetAwaiter().GetResult();
                    var defines = string.Concat(Defines.Select(d => "#define " + d + "\n"));
                    state = state.ContinueWithAsync(defines + objDecls + "#line 1\n" + body, options, ex => true).GetAwaiter().GetResult();

                    IsScriptingScopeAvailable = true;
                    foreach (var v in state.Variables.Where(v => !objs.ContainsKey(v.Name)))
                        _vars[v.Name] = (v.Type, v.Value);
                    if (state.Exception != null)
                    {
                        Mp.PublishMessage(MsgType.Error, name + ": " + state.Exception.CombineAllExceptions());
                        return false;
                    }
                    LastReturn = state.ReturnValue;
                    return true;
                }
                catch (CompilationErrorException ex)
                {
                    Mp.PublishMessage(MsgType.Error, name + ": " + string.Join(Environment.NewLine, ex.Diagnostics));
                }
                catch (Exception ex)
                {
                    Mp.PublishMessage(MsgType.Error, name + ": " + ex.CombineAllExceptions());
                }
                return false;
            }
        }

        static string Declaration(string name, Type type, string dictionary)
        {
            // An object-typed variable may be a kept dynamic one whose type a script can't name.
            return $"var {name} = ({(type == typeof(object) ? null : TypeName(type)) ?? "dynamic"}){dictionary}[\"{name}\"];\n";
        }

        /// <summary> The object's type, or its nearest base that a script can name. </summary>
        static Type RuntimeType(object obj)
        {
            var t = obj?.GetType();
            while (t != null && TypeName(t) == null)
                t = t.BaseType;
            return t;
        }

        /// <summary> The C# name of a type, null when a script can't name it. </summary>
        static string TypeName(Type t)
        {
            if (t == null || !t.IsVisible || t.IsPointer || t.IsByRef || t.IsGenericParameter || t.FullName == null || t.FullName.Contains('#'))
                return null;
            if (t.IsArray)
            {
                var element = TypeName(t.GetElementType());
                return element == null ? null : element + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            }
            string prefix;
            if (t.IsNested)
            {
                if (t.DeclaringType.IsGenericType)
                    return null;
                prefix = TypeName(t.DeclaringType);
                if (prefix == null)
                    return null;
                prefix += ".";
            }
            else
            {
                prefix = "global::" + (t.Namespace == null ? "" : t.Namespace + ".");
            }
            var name = t.Name.Split('`')[0];
            if (!t.IsGenericType)
                return prefix + name;
            var args = t.GetGenericArguments().Select(TypeName).ToArray();
            return args.Contains(null) ? null : prefix + name + "<" + string.Join(", ", args) + ">";
        }

        /// <summary>
        /// Every loaded assembly as reference; imports System, System.IO, System.Linq,
        /// System.Collections.Generic and the namespaces of the execution objects and their bases.
        /// </summary>
        static ScriptOptions Options(IEnumerable<object> objs)
        {
            var refs = new List<MetadataReference>();
            lock (References)
            {
                // What dynamic needs may not be loaded yet.
                var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Append(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly).Append(typeof(System.Runtime.CompilerServices.DynamicAttribute).Assembly)
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location));
                foreach (var asm in assemblies.GroupBy(a => a.GetName().Name).Select(g => g.First()))
                {
                    if (!References.TryGetValue(asm.Location, out var r))
                        References[asm.Location] = r = MetadataReference.CreateFromFile(asm.Location);
                    refs.Add(r);
                }
            }
            var imports = new SortedSet<string> { "System", "System.IO", "System.Linq", "System.Collections.Generic" };
            foreach (var obj in objs)
                for (var t = obj?.GetType(); t != null; t = t.BaseType)
                    if (t.IsVisible && !string.IsNullOrEmpty(t.Namespace))
                        imports.Add(t.Namespace);
            return ScriptOptions.Default.WithReferences(refs).WithImports(imports);
        }

        #endregion

        public void Dispose()
        {
            lock (_queue)
            {
                _disposed = true;
                _queue.Clear();
                Monitor.PulseAll(_queue);
            }
            if (Thread.CurrentThread != _thread)
                _thread.Join(10000);
        }
    }
}
