using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using OBDEREN.Common.Utils;
using OBDEREN.Instruments;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Testbench {
    public abstract partial class TbBase : MessagePublisher, IDisposable {
        #region Analyse

        public object RandGetLastHit(string name, bool warnOnNull) {
            if (!RandLists.ContainsKey(name)) {
                PublishMessage(MsgType.Warning, $"RandGet: RandListInfo of list {name} not found. Did you forget to call RandInit...?");
                return null;
            }

            var outp = RandLists[name].LastHit;
            if(outp == null && warnOnNull) {
                PublishMessage( MsgType.Warning, $"RandGet({name}): LastHit is null, did you forget to call RandGet...?");
            }

            return outp;
        }

        public void RandReportAdd(string name, object val) {
            RandListInfo rli;
            if (RandIsDefined(name)) {
                PublishMessage(MsgType.Warning, "RandReportAdd: Randlist {0} already exists. Will add new value {1} to this list.", name, val);
                rli = RandGetList(name);
            }
            else {
                // Values for unregistered names go to a separate list named "<name>", so a later
                // RandInit on the plain name does not pick them up.
                string reportOnlyName = "<" + name + ">";
                if (!RandIsDefined(reportOnlyName)) {
                    PublishMessage(MsgType.Warning, "RandReportAdd: Randlist {0} doesn't exists. Will add report only list named {1}", name, reportOnlyName);
                    // The report-only list has no allowed values and rf false; it only collects
                    // reported hits.
                    _randInit(reportOnlyName, null, rf:false, afterOthersFulfilled:false);
                }

                rli = RandGetList(reportOnlyName);
            }

            // Run is the count of results recorded so far, so a hit reported during the first run
            // gets Run 0.
            rli.HitList.Add(new RandListInfo.HitInfo {Run = _randListTbResults.Count, Value = val});

            PublishMessage(MsgType.Verbose, "RandReportAdd: Value {1} added to Randlist {0}", rli.Name, val);
        }

        public void RandFix(string name, object value) {
            RandFix(name, value , false);
        }

        /// <summary>
        /// Builds a provider that repeats the pinned value MinimumRunCnt times. MinimumRunCnt is
        /// read when the provider is called, not when RandFix is called.
        /// </summary>
        private Func<IEnumerable> _allowedFix(object value) {
            return () => {
                var allowedValues = new List<object>(MinimumRunCnt);
                for (int i = 0; i < MinimumRunCnt; i++) {
                    allowedValues.Add(value);
                }

                return allowedValues;
            };
        }
        public void RandFix(string name, object value, bool rf) {
            if (RandLists.TryGetValue(name, out RandListInfo listInfo)) {
                // The pin takes effect only while no provider is set yet. Once RandInit has
                // supplied one, the list must be removed with RandListClear before it can be
                // pinned again.
                if (listInfo.GetAllowedValues == null) {
                    listInfo.GetAllowedValues = _allowedFix(value);
                }
                else {
                    PublishMessage( MsgType.Warning, $"RandFix({name}): List was already initialized! Make sure you call RandFix at least at the first TB run before RandInit or call RandListClear before RandFix");
                }
            }
            else {
                // Registered with afterOthersFulfilled false, so a pinned list is never deferred.
                var newListInfo = new RandListInfo(name, _allowedFix(value) , rf, false);
                RandLists.Add(name, newListInfo);
            }
        }

        public void RandInit(string name, bool rf) {
            if (!RandLists.ContainsKey(name)) {
                PublishMessage(MsgType.Verbose, "RandInit({0}): Pre initialize random list with RF:{1}", name, rf);
                var rli = new RandListInfo(name, rf, false);
                RandLists.Add(name, rli);
            }
            else {
               // Only the coverage flag changes on an existing list; its allowed values and hits
               // are kept.
               var rli = RandLists[name];
               rli.IgnoreCoverage = !rf;
            }

        }

        private Func<IEnumerable> _getAllowedValues(IEnumerable allowedValues) {
            // The sequence is enumerated once here and the snapshot is reused on every call. Later
            // changes to the source collection are not seen.
            var enumerable = allowedValues as object[] ?? allowedValues.Cast<object>().ToArray();
            return () => enumerable;
        }

        public void RandInitEnum(string name, IEnumerable allowedValues, bool rf) {
            _randInit(name, _getAllowedValues(allowedValues), rf, false);
        }

        public void RandInitEnum(string name, IEnumerable allowedValues, bool rf, bool afterOthersFulfilled) {
            _randInit(name, _getAllowedValues(allowedValues), rf, afterOthersFulfilled);
        }

        /// <summary>
        /// Initializes a list. This list is then added to an associative dictionary with name as key. This lists later on will tell the testbench, that variable <paramref name="name"/>
        /// has been TOUCHED during a run.
        /// <paramref name="getAllowedValues"/> is the function, which defines the allowed values for this variable. This could be any kind of enumerable, a fixed array or even a dynamically determined (e.g. from a delegate variable)
        /// Using <paramref name="rf"/> you can define any later on retrieved value to be recipient of final randomness fulfillment, meaning this variable value must have been used before
        /// the testbench is finished
        /// With the parameter <paramref name="afterOthersFulfilled"/> you can defer value usage. Usually all randlists will be iterated from top to bottom. In some scenarios,
        /// you might want to retrieve a value from a list (e.g. the a state or event), which depends on a value of another list (e.g. coverage specific values or property values, like driver strength).
        /// By using <paramref name="afterOthersFulfilled"/>, the randlist initialization will be deferred to the end of all initialized lists and then iterated (depending on their RF value). This way list
        /// items can depend on other list values.
       /// </summary>
        public void RandInitEnum(string name, Func<IEnumerable> getAllowedValues, bool rf, bool afterOthersFulfilled)
        {
            _randInit(name, getAllowedValues, rf, afterOthersFulfilled);
        }

        public void RandInit(string name, Func<Array> getAllowedValues, bool rf, bool afterOthersFulfilled) {
            _randInit(name, getAllowedValues, rf, afterOthersFulfilled);
        }

        public void RandInit(string name, Func<Array> getAllowedValues, bool rf) {
            _randInit(name, getAllowedValues, rf, false);
        }

        public void RandInitEnum(string name, Func<IEnumerable> getAllowedValues, bool rf) {
            _randInit(name, getAllowedValues, rf, false);
        }

        private void _randInit(string name, Func<IEnumerable> getAllowedValues, bool rf, bool afterOthersFulfilled) {
            // An existing list keeps its first non-null provider. Repeated calls on later runs do
            // not replace it, and rf and afterOthersFulfilled are not updated.
            if (RandLists.TryGetValue(name, out RandListInfo listInfo)) {
                if (listInfo.GetAllowedValues == null) {
                    listInfo.GetAllowedValues = getAllowedValues;
                }
            }
            else {
                PublishMessage(MsgType.Verbose, $"RandInit({name}): Add list with random items to variables to be analysed.");
                listInfo = new RandListInfo(name, getAllowedValues, rf, afterOthersFulfilled);
                RandLists.Add(name, listInfo);
            }

            // Leftover elements after re-init are expected on later runs; this only logs them.
            if (!listInfo.ListIsEmpty) {
                PublishMessage(MsgType.Verbose, $"RandInit({name}): List with random items was already initialized and still contains {listInfo.ListCount} elements.");
            }
        }

        public void AnalyseCleanUp() {
            // Each list and its hits are emptied before the registry is cleared, for any other
            // holder of a RandListInfo reference.
            foreach (var randListkv in RandLists) {
                randListkv.Value.ListClear();
                randListkv.Value.HitList.Clear();
            }
            RandLists.Clear();
            // Clearing the results sets the run count back to zero, so TbRunIsFirst becomes true
            // again.
            _randListTbResults.Clear();
        }

        public bool AnalyseCoverage(string stopAt) {
            // If no list has this name, the result is false rather than a check of all lists.
            var li = RandGetList(stopAt);
            return li != null && AnalyseCoverage(li);
        }

        public int TbRunCount() {
            return _randListTbResults.Count;
        }

        public bool TbRunIsFirst => _randListTbResults.Count == 0;
        public bool TbRunIsNotFirst => _randListTbResults.Count > 0;

        public bool AnalyseCoverage(RandListInfo stopAt = null) {
            // Starts true only when at least one list exists; an empty registry never counts as
            // covered, however many runs have been made.
            bool covFulfilled = !RandLists.IsNullOrEmpty();
            foreach (var randListkv in RandLists) {
                var listInfo = randListkv.Value;

                // Lists are visited in dictionary order; stopAt and every list after it are left
                // out of the check.
                if (stopAt != null && listInfo == stopAt) break;
                // A list whose allowed values came out empty at init has nothing to cover, so it
                // is marked fulfilled and skipped.
                if (listInfo.ListIsEmptyAfterInit) {
                    listInfo.RandFulFilled = true;
                    continue;
                }

                if (!listInfo.RandFulFilled) covFulfilled = false;
            }

            // Both conditions must hold: at least MinimumRunCnt recorded runs and every list
            // before stopAt fulfilled. With MinimumRunCnt 5 and four results, this is false even
            // if all lists are fulfilled.
            return MinimumRunCnt <= _randListTbResults.Count && covFulfilled;
        }

        public void RandListClear(string name) {
            if (RandLists.ContainsKey(name)) {
                PublishMessage(MsgType.Verbose, $"RandListClear({name}): Removed!");
                // Removes the list entirely, including its hits and its allowed-value provider, so
                // the next RandInit or RandFix creates it anew.
                RandLists.Remove(name);
            }
            else {
                PublishMessage(MsgType.Warning, $"RandListClear({name}): Not Found!");
            }
        }

        public void RandListClear(RandListInfo listInfo) {
            RandListClear(listInfo.Name);
        }

        /// <summary>
        /// Will reset the coverage for all variables. If stopAt will reset the hitlist of all variables in the range
        /// from the start to stopAt (but not including!)
        /// </summary>
        /// <param name="stopAt"></param>
        public void ResetCoverage(RandListInfo stopAt = null) {
            PublishMessage(MsgType.Warning, stopAt == null ? $"ResetCoverage: Will reset coverage of all lists" : $"ResetCoverage: Will reset coverage of all lists before {stopAt.Name}");
            foreach (var randListkv in RandLists) {
                var listInfo = randListkv.Value;

                // Returns instead of just skipping, so lists from stopAt onward keep their
                // coverage state.
                if (stopAt != null && listInfo == stopAt) return;
                PublishMessage(MsgType.Verbose, $"ResetCoverage({randListkv.Key}): Coverage will be reset (HitList will remain unchanged!)");
                listInfo.Reset();
            }
        }

        public string ReportList(string name) {
            if (GetVar(name) is IEnumerable items) {
                return base.ReportList(items);
            }

            PublishMessage(MsgType.Error, "Couldn't cast List to IEnumerable");
            // Returns an empty string when the variable is not enumerable, after the error is
            // published.
            return "";
        }

        #endregion
    }

}
