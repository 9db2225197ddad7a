/*
 * Detects once, when the type loads, whether the Mono runtime is running.
 */
using System;

namespace Renvetec.Core
{
    public sealed partial class Utilities
    {
        public static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
    }
}
