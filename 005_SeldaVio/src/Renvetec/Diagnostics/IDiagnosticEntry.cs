using System;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec.Diagnostics
{
    /// <summary>
    /// One entry of a diagnostic, read from its "entry" element.
    /// </summary>
    public interface IDiagnosticEntry : IXmlSerializable, ICloneable
    {
    }
}
