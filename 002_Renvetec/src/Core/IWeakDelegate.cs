/*
 * Declares a delegate kept as its type, method and weak reference.
 */
using System;
using System.Reflection;

namespace Renvetec.Core
{
    public interface IWeakDelegate
    {
        Type Type { get; }
        MethodInfo Method { get; }
        WeakReference Reference { get; }

        bool CheckDelegate();
    }
}
