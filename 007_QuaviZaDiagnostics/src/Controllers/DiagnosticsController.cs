/*
 * Keeps the diagnostics passed in at construction and, for a given device, returns only those
 * whose IsApplicable check accepts it.
 */
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Interfaces;

namespace QuaviZa.Diagnostics.Controllers
{
    public sealed class DiagnosticsController
    {
        private readonly List<IDiagnostic> _diagnostics = new List<IDiagnostic>();

        public DiagnosticsController(IEnumerable<IDiagnostic> diagnostics)
        {
            _diagnostics.AddRange(diagnostics);
        }

        public IEnumerable<IDiagnostic> ApplicableDiagnostics(RenvetecDevice device)
        {
            // Where is deferred, so IsApplicable runs only when the caller enumerates the result.
            return _diagnostics.Where(diag => diag.IsApplicable(device));
        }
    }
}
