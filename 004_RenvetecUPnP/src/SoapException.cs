/*
 * Exception type carrying a message and an optional inner cause.
 */
using System;

namespace Renvetec.UPnP
{
    public class SoapException : Exception
    {
        /// <summary>
        /// Omitting innerException passes null to the base constructor.
        /// </summary>
        public SoapException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
