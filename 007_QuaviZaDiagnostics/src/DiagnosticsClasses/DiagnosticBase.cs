/*
 * Serves as the base for diagnostics: Run gives the subclass's RunInternal a fresh ReportLogger
 * and packs the returned verdict, the device and the logger's report page into a DiagnosticResult.
 * Any exception becomes a Fail result with the exception text logged as fatal, so callers get a
 * result instead of an exception. Disposal raises Disposed only on an explicit Dispose call.
 */
using System;
using Humanizer;
using Renvetec.Core;
using Renvetec.Reporting;
using SeldaVio;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Interfaces;

namespace QuaviZa.Diagnostics.DiagnosticsClasses {
    public abstract class DiagnosticBase : IDiagnostic {

        #region Fields

        protected string _name;

        #endregion

        #region Properties

        public string Name {
            get {
                // The name is built once from the type name and cached in _name, for example
                // ScanTest becomes scan_test and then Scan test; a subclass that sets _name keeps
                // its own value.
                if(string.IsNullOrEmpty(_name))
                    _name = this.GetType().Name.Underscore().Humanize();
                return _name;
            }
        }
        public abstract string Description { get; }

        #endregion

        #region Public methods
        
        public virtual  bool IsApplicable(RenvetecDevice device) {
            // By default applies to every device except NonRenvetecDevice.
            return !(device is NonRenvetecDevice);
        }

        public DiagnosticResult Run(RenvetecDevice device) {
            var logger = new ReportLogger(Name, Description);

            try {
                var result = RunInternal(device, logger);
                return new DiagnosticResult {
                    Diagnostic = this,
                    RenvetecDevice = device,
                    ReportPage = logger.ReportPage,
                    Result = result
                };
            }
            catch (Exception ex) {
                // The report page still holds whatever RunInternal logged before the failure.
                logger.LogFatal("An error occured that could not be recovered. Please report the following information to Dranetia Utilities team.");
                logger.LogFatal(ex.ToString());

                return new DiagnosticResult {
                    Diagnostic = this,
                    RenvetecDevice = device,
                    ReportPage = logger.ReportPage,
                    Result = DiagnosticOverallResult.Fail
                };
            }
        }

        protected abstract DiagnosticOverallResult RunInternal(RenvetecDevice device, Renvetec.Core.ILogger logger);

        #endregion

        #region Finalization / Disposal
        ~DiagnosticBase() {
            Dispose(false);
        }

        public event EventHandler Disposed;

        protected virtual void Dispose(bool disposing) {
            
            // Nothing is done when called from the finalizer.
            if(!disposing)
                return;

            lock (this) {
                var tempHandler = Disposed;
                if(tempHandler != null) {
                    tempHandler(this, EventArgs.Empty);
                }
            }
        }

        public void Dispose() {
            Dispose(true);
            // The finalizer is skipped after an explicit Dispose, since it would do nothing
            // anyway.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
