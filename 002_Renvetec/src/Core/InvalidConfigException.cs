/*
 * Serializable exception that carries only a message, passed to the base Exception.
 */
using System;

namespace Renvetec.Core
{
    [Serializable]
    class InvalidConfigException : Exception
    {
        public InvalidConfigException(string message) : base(message) { }
    }
}
