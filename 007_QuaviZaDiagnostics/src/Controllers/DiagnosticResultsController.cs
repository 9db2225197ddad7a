using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvetec.Core;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Interfaces;

namespace QuaviZa.Diagnostics.Controllers {

    /// <summary>
    /// Keeps each device's diagnostic results and runs diagnostics on thread-pool threads. Clear
    /// swaps the cancellation source, so jobs scheduled before it stop updating counters and
    /// raising events.
    /// </summary>
    public sealed class DiagnosticResultsController : IDisposable {

        #region Fields

        /// <summary>
        /// Also serves as the lock that guards swaps of _source.
        /// </summary>
        private readonly Dictionary<RenvetecDevice, List<DiagnosticResult>> _list = new Dictionary<RenvetecDevice, List<DiagnosticResult>>();
        private CancellationTokenSource _source;
        /// <summary>
        /// Guards both counters and is separate from the _list lock. The cancellation check and the
        /// increment happen under it together.
        /// </summary>
        private readonly object _jobStatusLock = new object();

        private int _totalJobs;


        private int _jobsCompleted;

        #endregion


        #region Initialization 

        public DiagnosticResultsController() {
            _source = new CancellationTokenSource();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Gets all diagnostic results for the device
        /// </summary>
        /// <param name="device">Device to get the diagnostics for</param>
        /// <returns>All diagnostic results for the device</returns>
        public DiagnosticResult[] All(RenvetecDevice device) {
            // Get all diagnostic results from the dictionary
            lock (_list) {
                var dic = _list;
                // Returns a copy, so callers can iterate while jobs add results. An unknown device
                // gives an empty array, not null.
                return dic.ContainsKey(device) ? dic[device].ToArray() : new DiagnosticResult[0];
            }
        }

        /// <summary>
        /// Gets the results for one result for the given device.
        /// </summary>
        /// <param name="device">Device to get the diagnostic results for</param>
        /// <param name="diag">The diagnostic the results are for</param>
        /// <returns>Requested diagnostic for the device</returns>
        public DiagnosticResult One(RenvetecDevice device, IDiagnostic diag) {
            lock (_list) {
                var dic = _list;
                if(!dic.ContainsKey(device))
                    return null;

                var list = dic[device];
                // When the same diagnostic ran more than once, the earliest stored result is
                // returned. Returns null when nothing matches.
                return list.Where(result => result.Diagnostic == diag).FirstOrDefault();
            }
        }

        /// <summary>
        /// Schedules a diagnostic to run. Diagnostic will run in separate thread. 
        /// </summary>
        /// <param name="device">Device to run a diagnostic test on</param>
        /// <param name="diag">Diagnostic to run on the device</param>
        /// <remarks>Use OneCompleted event to monitor individual diagnostic's progress</remarks>
        public void Create(RenvetecDevice device, IDiagnostic diag) {
            CancellationTokenSource cts;
            lock (_list) {
                // Captures the current source so the job and its continuation belong to this
                // generation. A later Clear cancels them but not jobs scheduled after it.
                cts = _source;
            }
            // The continuation takes the same token, so it is skipped once this generation is
            // cancelled before it starts.
            Task.Run(() => StartDiagnostic(device, diag, cts), cts.Token).ContinueWith(task => OnDiagnosticResultCompleted(task, cts), cts.Token);
        }

        private DiagnosticResult StartDiagnostic(RenvetecDevice device, IDiagnostic diag, CancellationTokenSource cts) {
            // Returns null when the generation is already cancelled, so no result is stored or
            // reported.
            if(!UpdateStatus(cts, () => _totalJobs++))
                return null;
            var results = diag.Run(device);
            lock (_list) {
                // Clear cancels under the same lock, so a result from a cancelled generation is
                // never stored.
                if(cts.IsCancellationRequested)
                    return null;
                AddDiagnosticResult(results);
            }
            return results;
        }

        private void OnDiagnosticResultCompleted(Task<DiagnosticResult> task, CancellationTokenSource cts) {
            if(task.IsCanceled || task.IsFaulted)
                return;

            //If the diagnostics did not get run successfully do not add it to the list.
            //IE user has canceled the diagnostic.
            if(task.Result == null)
                return;


            // Counts the completion only if the generation has not been cancelled since the job
            // started.
            if(!UpdateStatus(cts, () => _jobsCompleted++))
                return;

            // Notify that the diagnostic for the device has been completed
            var e = new DiagnosticResultEventArgs(task.Result);
            OnOneCompleted(e);
        }

        private bool UpdateStatus(CancellationTokenSource cts, Action action) {
            
            int jobsCompleted;
            int totalJobs;
            // The check and the increment are atomic. Clear cancels before it resets the counters,
            // so a stale job either increments before the reset or sees the cancellation.
            lock (_jobStatusLock) {
                if(cts.IsCancellationRequested)
                    return false;
                action.Invoke();
                jobsCompleted = _jobsCompleted;
                totalJobs = _totalJobs;
            }

            // Raised outside the lock on a thread-pool thread. Windows Forms handlers must marshal
            // to the UI thread.
            OnStatusUpdated(new DiagnosticStatusEventArgs(jobsCompleted, totalJobs));
            return true;
        }

        /// <summary>
        /// Clears all results for all devices. Any currently running diagnostics will be cancelled.
        /// </summary>
        public void Clear() {
            lock (_list) {
                // Cancel before replacing, so running jobs see cancellation in UpdateStatus and
                // Create picks up the new source.
                _source.Cancel();
                _source = new CancellationTokenSource();

                RenvetecDevice device;
                // Takes the first key each time because Clear(device) removes it. Removing while
                // enumerating Keys would throw.
                while((device = _list.Keys.FirstOrDefault()) != null) {
                    Clear(device);
                    
                }
                // Runs after the cancel, so old-generation jobs cannot increment the counters
                // after the reset.
                ResetJobsStatus();
            }
        }

        private void ResetJobsStatus() {
            lock (_jobStatusLock) {
                _jobsCompleted = 0;
                _totalJobs = 0;
            }
        }

        /// <summary>
        /// Clears all results for a given device
        /// </summary>
        /// <param name="device">Device to clear all of the diagnostic results for</param>
        private void Clear([NotNull] RenvetecDevice device) {
            // Clear all diagnostic results for the device from the dictionary
            lock (_list) {
                device.Removed -= RenvetecDevice_Removed;
                _list.Remove(device);
            }

        }

        #endregion

        #region Private methodssss
        /// <summary>
        /// Remove result from the dictionary
        /// </summary>
        /// <param name="result">Result to remove</param>
        private void RemoveDiagnosticResult(DiagnosticResult result) {
            result.RenvetecDevice.Removed -= RenvetecDevice_Removed;
            lock (_list) {
                var dic = _list;
                if (!dic.ContainsKey(result.RenvetecDevice))
                    return;

                var list = dic[result.RenvetecDevice];
                list.Remove(result);
                if(list.Count == 0)
                    _list.Remove(result.RenvetecDevice);
            }
        }

        /// <summary>
        /// Adds a new diagnostic result to dictionary
        /// </summary>
        /// <param name="result">New diagnostic result to add.</param>
        private void AddDiagnosticResult(DiagnosticResult result) {
            // add monitor on the device to whenever it's removed from the form results will be removed as well
            result.RenvetecDevice.Removed += RenvetecDevice_Removed;

            lock (_list) {
                var dic = _list;

                // check to see if we already have diagnostics run for the device
                if(dic.ContainsKey(result.RenvetecDevice))
                    // if we have it - add new result to the list
                    dic[result.RenvetecDevice].Add(result);
                else {
                    // we don't have diagnostics results for the device yet, create a new one
                    var list = new List<DiagnosticResult> {result};
                    
                    // add to dictionary
                    _list.Add(result.RenvetecDevice, list);
                }
            }
        }
        #endregion

        #region Event handlers
        void RenvetecDevice_Removed(object sender, EventArgs e) {
            // Drops the results of a device that raised Removed.
            Clear((RenvetecDevice) sender);
        }
        #endregion

        #region Finalization
        /// <summary>
        /// Finalizer
        /// </summary>
        ~DiagnosticResultsController() {
            // Does nothing because Dispose(false) returns at once, so the managed source is never
            // touched from the finalizer thread.
            Dispose(false);
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <param name="disposing">True if dispose was called manually or from a using block, false if it's finalizer</param>
        private void Dispose(bool disposing) {
            // NOP if the method is called from finalizer
            if(!disposing)
                return;

            // return if someone else has already disposed the object
            if (_source == null)
                return; // user can dispose multiple times without any issues

            // NOW cancel the source.
            _source.Cancel();
            // Null marks the controller as disposed, so later Dispose calls return early.
            _source = null;
        }
        #endregion 

        #region IDispose implementation
        public void Dispose() {
            Dispose(true);
        }
        #endregion

        #region Events

        public event EventHandler<DiagnosticResultEventArgs> OneCompleted;
        private void OnOneCompleted(DiagnosticResultEventArgs args) {
            // Copies the delegate so an unsubscription between the null check and the call cannot
            // cause a null invoke.
            var handler = OneCompleted;
            if(handler != null)
                handler(this, args);
        }

        public event EventHandler<DiagnosticStatusEventArgs> StatusUpdated; 
        private void OnStatusUpdated(DiagnosticStatusEventArgs args) {
            var handler = StatusUpdated;
            if(handler != null)
                handler(this, args);
        }
        #endregion
    }
}
