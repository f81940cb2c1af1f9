/*
 * Gives the testbench its script-facing helpers. It hands execution objects to the background
 * worker and attaches their messages to this instance's observer. It keeps named variables and
 * named object lists in two dictionaries, reports on the worker's defines, and draws values from
 * named random lists. Lookups of missing names publish an error message and return null instead of
 * throwing. A random list must already be registered in RandLists, for example through _randInit,
 * before RandGet can draw from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Instruments;
using OBDEREN.Observables.Messaging;
using static OBDEREN.Common.Utils.StringExtension;

namespace OBDEREN.Testbench
{
    public abstract partial class TbBase : MessagePublisher, IDisposable
    {

        protected void UpdateExecObjects()
        {
            // Each container's Obj() is resolved once; containers yielding null are dropped, and
            // each remaining object is keyed by its container's Tag. ToArray fixes the result so
            // both loops below see the same objects.
            var execObjs = ExecObjs.Select(oContainer => new { oContainer, o = oContainer.Obj() }).Where(a => a.o != null).Select(a => new KeyValuePair<string, object>(a.oContainer.Tag, a.o)).ToArray();

            // Adopts the worker's observable and observer when the worker is observed but this
            // instance is not yet, so the execution objects below can be wired to that same
            // output.
            if (BackgrWorker != null && BackgrWorker.IsObserved && !IsObserved)
            {
                SetObserv(BackgrWorker.Observable, BackgrWorker.Observer);
            }

            if (IsObserved)
            {
                // Only execution objects that publish messages are wired, and TryMakeObserved
                // leaves any that already have an observer untouched.
                foreach (var tbExecObj in execObjs.Where(o => o.Value is IMessagePublisher).Select(o => o.Value))
                {
                    TryMakeObserved((IMessagePublisher)tbExecObj);
                }
            }

            // With no worker there is nowhere to register the objects, so the observation wiring
            // above is the only effect.
            if (BackgrWorker == null) return;
            foreach (var execObj in execObjs)
            {
                BackgrWorker.AddExecutionObject(execObj.Key, execObj.Value);
            }
        }

        /// <summary>
        /// Returning early keeps a publisher's existing observer instead of replacing it with this
        /// instance's.
        /// </summary>
        protected void TryMakeObserved(IMessagePublisher obj)
        {
            if (obj.IsObserved) return;
            obj.SetObserv(Observable, Observer);
        }

        public void StopAll()
        {
            // Clears the worker's queue as well, whereas Stop only cancels the item currently
            // running.
            BackgrWorker.ClearQueueCancelAsync();
        }

        public void Stop()
        {
            BackgrWorker.CancelCurrent(false);
        }

        /// <summary> No operation. This function intentionally does nothing. </summary>
        public void Nop() { }

        /// <summary> Dummy function. Always returns true </summary>        
        public bool True() { return true; }

        /// <summary> Dummy function. Always returns false </summary>        
        public bool False() { return false; }

        #region Vars and Lists

        /// <summary>
        /// The list is created on first use, and later calls append, so items accumulate under the
        /// name until ClrList or ClrAllLists. Each element is stored as object.
        /// </summary>
        public void AddArr2List(string name, IEnumerable array)
        {
            List<object> list;
            if (!_varListDictionary.ContainsKey(name))
            {
                _varListDictionary[name] = list = new List<object>();
            }
            else
            {
                list = _varListDictionary[name];
            }
            list.AddRange(array.Cast<object>());
        }

        /// <summary> Add the last returned value to the list with the given name </summary>
        public void AddLastReturn2List(string name)
        {
            // Uses the worker's LastReturn as it is at the moment of this call.
            AddVal2List(name, BackgrWorker.LastReturn);
        }

        public void AddVal2List(string name, object val)
        {
            List<object> list;
            if (!_varListDictionary.ContainsKey(name))
            {
                _varListDictionary[name] = list = new List<object>();
            }
            else
            {
                list = _varListDictionary[name];
            }
            list.Add(val);
        }


        public string GetEnvVar(string name)
        {
            var var = Environment.GetEnvironmentVariable(name);
            // An undefined variable is reported as an error, but null is still returned, so
            // callers must handle it.
            if (var == null)
            {
                PublishMessage(MsgType.Error, "Environment Variable {0} is not defined!", name);
            }
            return var;
        }

        public void SetVar(string name, object val)
        {
            // Overwrites any existing value under the same name.
            _varDictionary[name] = val;
        }

        public void ClrList(string name)
        {
            _varListDictionary.Remove(name);
        }

        public void ClrVar(string name)
        {
            _varDictionary.Remove(name);
        }


        public void ClrAllLists()
        {
            _varListDictionary.Clear();
            PublishMessage(MsgType.Correct, "All lists cleared");
        }

        public void ClrAllVars()
        {
            _varDictionary.Clear();
            PublishMessage(MsgType.Correct, "All variables cleared");
        }

        /// <summary> Gets the variable with the given name from the scope specified within TbBase.</summary>        
        public object GetVar(string name)
        {
            object variable;

            // The testbench scope wins. A name stored here with a null value is returned as null
            // without any message.
            if (_varDictionary.TryGetValue(name, out variable)) return variable;

            // The worker scope is consulted only when its scripting scope is available. A null
            // value found there is treated the same as an absent name.
            dynamic bwVar = BackgrWorker.IsScriptingScopeAvailable ? BackgrWorker.GetVar(name) : null;
            if (bwVar != null)
            {
                PublishMessage(MsgType.Warning, "Variable {0} doesn't exist in Tb scope but was found in Bw scope with the value {1} which will be returned.", name, bwVar);
                return bwVar;
            }

            PublishMessage(MsgType.Error, "Variable {0} doesn't exist (neither in Tb nor in Bw scope)! Will return null", name);
            return null;
        }

        /// <summary> Gets the item at the given index of the list with the given name.</summary>        
        public object GetListItem(string name, int i)
        {


            List<object> variable;

            // The index is not checked, so an out-of-range i throws from the list indexer instead
            // of publishing an error.
            if (_varListDictionary.TryGetValue(name, out variable)) return variable[i];

            PublishMessage(MsgType.Error, $"List {name} doesn't exist! Will return null");
            return null;
        }

        /// <summary>
        /// Cast unboxes each element to exactly the target type. For example, a list holding a
        /// boxed int 5 makes GetListAsLongs throw an InvalidCastException. A missing list yields
        /// null through the ?. operator.
        /// </summary>
        public byte[] GetListAsBytes(string name) => GetList(name)?.Cast<byte>().ToArray();
        public int[] GetListAsInts(string name) => GetList(name)?.Cast<int>().ToArray();
        public long[] GetListAsLongs(string name) => GetList(name)?.Cast<long>().ToArray();
        public double[] GetListAsDoubles(string name) => GetList(name)?.Cast<double>().ToArray();
        public string[] GetListAsStrings(string name) => GetList(name)?.Cast<string>().ToArray();

        public IEnumerable GetList(string name)
        {


            List<object> variable;

            // Returns the stored list itself rather than a copy, so items added later through
            // AddVal2List appear in it.
            if (_varListDictionary.TryGetValue(name, out variable)) return variable;

            PublishMessage(MsgType.Error, $"List {name} doesn't exist! Will return null");
            return null;
        }


        public object GetVarBoardSpecific(string name)
        {
            // The name is joined to the board prefix with an underscore. If the prefix were P, the
            // name Gain would look up P_Gain, through GetVar and its fallback.
            return GetVar(BoardB.BoardSpecificVarPrefix + "_" + name);
        }


        public bool IsVarDefined(string name)
        {
            // Checks only the testbench scope, unlike GetVar, which also falls back to the worker
            // scope.
            return _varDictionary.ContainsKey(name);
        }

        public bool IsListDefined(string name)
        {
            return _varListDictionary.ContainsKey(name);
        }

        public void Vars()
        {
            var vars = _varDictionary.DicToString();
            PublishMessage(MsgType.Correct, "Defined variables: " + Environment.NewLine + vars);
        }

        public void Lists()
        {
            var lists = _varListDictionary.DicToString();
            PublishMessage(MsgType.Correct, "Defined lists: " + Environment.NewLine + lists);
        }

        public bool IsDefined(string name)
        {
            // Defines live on the worker, not in this class's dictionaries.
            return BackgrWorker.Defines.Contains(name);
        }

        public void ClrAllDefs()
        {
            BackgrWorker.Defines.Clear();
            PublishMessage(MsgType.Correct, "All defines cleared");
        }

        public void Defs()
        {
            var defs = BackgrWorker.Defines.ListToString();
            PublishMessage(MsgType.Correct, "Defined defines: " + Environment.NewLine + defs);
        }

        #endregion

        #region Rand
        public RandListInfo RandGetList(string name)
        {
            RandListInfo randList;
            // A registered entry whose value is null counts as not found.
            if (RandLists.TryGetValue(name, out randList) && randList != null)
            {
                return randList;
            }
            PublishMessage(MsgType.Error, $"RandGet: RandListInfo of list {name} not found. Did you forget to call RandInit...?");
            return null;
        }

        /// <summary> Set flag so that the coverage report of a distribution won't be printed when pausing/stopping the script </summary>        
        public void RandHideReport(string name)
        {
            // The flag is stored on the list's RandListInfo, so it stays set for later draws from
            // the same list.
            RandGetList(name).HideReport = true;            
        }


        /// <summary>
        /// Uses the list named by RandListRunFile.
        /// </summary>
        public bool RandSetRunFile() => RandSetRunFile(RandListRunFile);
        public void RandInitRunFile(bool rf, params string[] p) => _randInit(RandListRunFile, () => p, rf, false);

        public bool RandSetRunFile(string name)
        {
            // A missing list and a non-string drawn value are both reported as not found.
            // Otherwise the result of RunFile is returned.
            var filename = RandGet(name) as string;
            if (filename != null) return RunFile(filename);

            PublishMessage(MsgType.Error, "RandSetRunFile:{0} not found!", name);
            return false;
        }

        public void RandInitRunFile(string name, bool rf, params string[] p) => _randInit(name, () => p, rf, false);

        public double RandGetDouble(string name)
        {
            dynamic val = RandGet(name);
            // A ContinuousRange yields its Value. Any other drawn value is converted to double
            // through the dynamic cast.
            ContinuousRange range = val as ContinuousRange;
            return range?.Value ?? (double)(val);
        }

        public object RandGet(string name)
        {
            var list = RandGetList(name);
            if (list == null) return null;


            // A list that waits for other lists gives no new draw until coverage is met, and keeps
            // returning its previous hit. Once coverage is met and its own RandFulFilled is false,
            // its coverage is reset before drawing.
            if (list.AfterOthersFulfilled && list.LastHit != null)
            {
                if (AnalyseCoverage(list))
                {
                    if (!list.RandFulFilled)
                    {
                        ResetCoverage(list);
                    }
                }
                else
                {
                    PublishMessage(MsgType.Warning, $"RandGet({name}): Coverage of others not yet met, will return last random variable: {list.LastHit}");
                    return list.LastHit;
                }
            }


            // When Init reports true, the list has just been filled, and its item count is
            // published.
            if (list.Init())
            {
                PublishMessage(MsgType.Correct, $"RandGet({name}): Initialized list with {list.ListCount} random items.");
            }

            // The drawn item is removed from the list, so it cannot repeat until the list is
            // filled again by Init.
            var o = list.ListRandRemoveObj();

            // The hit is recorded against the current number of entries in _randListTbResults,
            // together with Rand.
            list.AddHitRand(_randListTbResults.Count, o, Rand);

            PublishMessage(MsgType.Correct, $"RandGet({name}): Get new random variable: {o}");
            return o;
        }


        public bool RandIsDefined(string name)
        {
            return RandLists.ContainsKey(name);
        }

        public bool RandIsDefinedHasHit(string name)
        {
            // Passes false, so a list without a hit gives no warning.
            return RandIsDefined(name) && RandGetLastHit(name, false) != null;
        }

        /// <summary>
        /// Passes true, so a list without a hit produces a warning, unlike RandIsDefinedHasHit.
        /// </summary>
        public object RandGetLastHit(string name) => RandGetLastHit(name, true);

        #endregion



    }
}
