/*
 * Declares the contract for a callable UPnP service action. Arguments are added, read or cleared
 * by name, and the action is then invoked either synchronously or as a Task, each variant yielding
 * a string. ArgumentType marks an argument's direction, and DeviceOnlineCheck is a callback that
 * receives an IDevice.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;

namespace Renvetec.UPnP
{
    [Flags]
    public enum ArgumentType
    {
        /// <summary>
        /// InOut is 0x03, the bitwise union of In and Out, so a flag test for In matches both In
        /// and InOut.
        /// </summary>
        In = 0x01, Out = 0x02, InOut = 0x03, Header = 0x04
    }

    public delegate void DeviceOnlineCheck(IDevice device);

    public interface IAction : ICloneable, IDisposable
    {
        Argument[] Arguments { get; }
        string Name { get; }
        string Namespace { get; }
        string ActionType { get; }
        IService Service { get; }
        ICredentials Credentials { get; set; }
        int ArgumentCount { get; }

        void AddArgument(string argName, string value);
        void AddArgument(Argument argName);
        void RemoveArgument(string argName);
        string GetArgumentValue(string argName);
        Argument GetArgument(string argName);

        NameValueCollection GetArguments(ArgumentType type);

        void ClearArgumentValues();
        string Invoke();
        string Invoke(int timeout);
        string InvokeAndClear();
        string InvokeAndClear(ArgumentType types);
        string InvokeAndClearInput();
        string InvokeAndClearInput(int timeout);

        Task<string> InvokeAsync();
        Task<string> InvokeAsync(int timeout);
        Task<string> InvokeAndClearAsync();
        Task<string> InvokeAndClearAsync(ArgumentType types);
        Task<string> InvokeAndClearInputAsync();
        Task<string> InvokeAndClearInputAsync(int timeout);
    }
}
