using SeldaVio.Renvetec;

namespace QuaviZa.Diagnostics.Interfaces
{
    /// <summary>
    /// The controller calls IsApplicable to choose which diagnostics to run on a device.
    /// </summary>
    public interface IDiagnostic
    {
        /// <summary>
        /// Text shown for the diagnostic; Name, not this, is the unique identifier.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// A unique identifier for this diagnostic item.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Identifies whether an IDiagnostic implementation applies to the given device.
        /// </summary>
        bool IsApplicable(RenvetecDevice device);

        /// <summary>
        /// Runs the diagnostic suite
        /// </summary>
        DiagnosticResult Run(RenvetecDevice device);
    }
}
