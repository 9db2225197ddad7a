/*
 * Represents one action of a UPnP service as a named, ordered list of Argument objects. The list
 * is filled either from a service description's action element by CreateFromXml or by callers
 * through AddArgument and SetArgumentVaue. Invocation is handed to the owning IService, and the
 * InvokeAndClear variants wipe argument values afterwards so the same instance can be reused for
 * the next call. Every read or write of the argument list locks the list's SyncRoot, which is how
 * threads share it. Arguments are matched by exact, case-sensitive name everywhere except
 * RemoveArgument, which ignores case.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Renvetec.Core;

namespace Renvetec.UPnP
{
    // UPnP Device Architecture 1.0

    // 3.2. Action
    // Argument List
    // Optional element defining an ordered list of input and output parameters for the action.
    // If not specified, then action has no formal arguments.

    // 3.2.2. argumentList
    // Arguments are listed in order from first to last. Order is significant for "unnamed" parameter lists, as in the SOAP encoding.

    internal class Action : IAction, ICloneable, IDisposable
    {
        /// <summary>
        /// Holds Argument instances in description order, since order is significant for unnamed
        /// parameter lists; always accessed under its SyncRoot.
        /// </summary>
        private readonly ArrayList _args;

        /// <summary>
        /// Creates an action with an empty name; CreateFromXml uses it and then fills Name from the
        /// name element.
        /// </summary>
        protected Action(IService service)
            : this(service, string.Empty)
        {
        }

        public Action(IService service, string name)
        {
            Service = service;
            Name = name;
            _args = new ArrayList();
        }

        /// <summary>
        /// Reads from the action element until the reader meets a later node named like the action
        /// element (its end tag) or runs out of input. It takes the name element's text as Name and
        /// builds one Argument per argument element inside argumentList. The reader must be
        /// positioned on the action element, otherwise an ArgumentException is thrown.
        /// </summary>
        public static IAction CreateFromXml(IService service, XmlTextReader reader)
        {
            object lockObject;
            if (reader.LocalName != UPnPXmlConstants.actionNode)
                throw new ArgumentException(string.Format("Expected XmlTextReader positioned to '{0}' element.", UPnPXmlConstants.actionNode));

            var action = new Action(service);

            bool endOfAction = false;
            while (!endOfAction && reader.Read())
            {
                switch (reader.LocalName)
                {
                    case UPnPXmlConstants.nameNode:
                        action.Name = reader.ReadString();
                        break;
                    case UPnPXmlConstants.argumentListNode:
                        // A self-closing argumentList has no end tag, so the inner loop would read
                        // past it looking for one; continue skips straight to the next outer Read.
                        if (reader.IsEmptyElement)
                        {
                            continue;
                        }
                        bool endOfList = false;
                        while (!endOfList && reader.Read())
                        {
                            switch (reader.LocalName)
                            {
                                case UPnPXmlConstants.argumentNode:
                                    // Argument.CreateFromXml consumes the argument's children and
                                    // returns at the argument end tag, so this loop resumes after
                                    // it.
                                    lock (lockObject = action._args.SyncRoot)
                                        action._args.Add(Argument.CreateFromXml(reader));
                                    break;
                                // Reached the argumentList end tag; control returns to the outer
                                // loop.
                                case UPnPXmlConstants.argumentListNode:
                                    endOfList = true;
                                    break;
                            }
                        }
                        break;
                    case UPnPXmlConstants.actionNode:
                        endOfAction = true;
                        break;
                }
            }

            return action;
        }

        public string Invoke()
        {
            return Service.Invoke(this);
        }

        public string Invoke(int timeout)
        {
            return Service.Invoke(this, timeout);
        }

        /// <summary>
        ///     Invokes the action and clears just the 'In' and 'Header' arguments.
        ///     The out arguments are left intact.
        /// </summary>
        public string InvokeAndClearInput()
        {
            return InvokeAndClearInput(Common.UpnpTimeout);
        }

        public string InvokeAndClearInput(int timeout)
        {
            return InvokeAndClear(ArgumentType.In | ArgumentType.Header, timeout);
        }

        public string InvokeAndClear()
        {
            return InvokeAndClear(Common.UpnpTimeout);
        }

        /// <summary>
        /// The finally clears every argument value even when Invoke throws, so a failed call leaves
        /// no stale input behind.
        /// </summary>
        public string InvokeAndClear(int timeout)
        {
            try
            {
                return Invoke(timeout);
            }
            finally
            {
                ClearArgumentValues();
            }
        }

        public string InvokeAndClear(ArgumentType types)
        {
            return InvokeAndClear(types, Common.UpnpTimeout);
        }

        /// <summary>
        /// After the call, whether it succeeds or fails, clears only the arguments whose type falls
        /// within types; see ClearArgumentValues(ArgumentType).
        /// </summary>
        public string InvokeAndClear(ArgumentType types, int timeout)
        {
            try
            {
                return Invoke(timeout);
            }
            finally
            {
                ClearArgumentValues(types);
            }
        }

        public Task<string> InvokeAsync()
        {
            return Service.InvokeAsync(this);
        }

        public Task<string> InvokeAsync(int timeout)
        {
            return Service.InvokeAsync(this, timeout);
        }

        /// <summary>
        ///     Invokes the action and clears just the 'In' and 'Header' arguments.
        ///     The out arguments are left intact.
        /// </summary>
        public Task<string> InvokeAndClearInputAsync()
        {
            return InvokeAndClearInputAsync(Common.UpnpTimeout);
        }

        public Task<string> InvokeAndClearInputAsync(int timeout)
        {
            return InvokeAndClearAsync(ArgumentType.In | ArgumentType.Header, timeout);
        }

        public Task<string> InvokeAndClearAsync()
        {
            return InvokeAndClearAsync(Common.UpnpTimeout);
        }

        public Task<string> InvokeAndClearAsync(int timeout)
        {
            try
            {
                return InvokeAsync(timeout);
            }
            finally
            {
                ClearArgumentValues();
            }
        }

        public Task<string> InvokeAndClearAsync(ArgumentType types)
        {
            return InvokeAndClearAsync(types, Common.UpnpTimeout);
        }

        public Task<string> InvokeAndClearAsync(ArgumentType types, int timeout)
        {
            try
            {
                return InvokeAsync(timeout);
            }
            finally
            {
                ClearArgumentValues(types);
            }
        }

        /// <summary>
        /// Copies the arguments whose type contains every flag in types, that is (type &amp; types)
        /// == types, into a name/value collection. A null value becomes an empty string via
        /// GetString.
        /// </summary>
        public NameValueCollection GetArguments(ArgumentType types)
        {
            var args = new NameValueCollection();

            object lockObject;
            lock (lockObject = _args.SyncRoot)
            {
                foreach (Argument arg in _args)
                    if ((arg.ArgumentType & types) == types)
                        args.Add(arg.Name, GetString(arg.Value));
            }
            return args;
        }

        private static string GetString(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public void ClearArgumentValues()
        {
            object lockObject;
            lock (lockObject = _args.SyncRoot)
            {
                foreach (Argument arg in _args)
                    arg.Value = null;
            }
        }

        /// <summary>
        /// Clears an argument when every flag of its own type is included in types. For example,
        /// with types In|Header, an In argument gives (In &amp; (In|Header)) == In and is cleared,
        /// while arguments with bits outside types keep their values.
        /// </summary>
        public void ClearArgumentValues(ArgumentType types)
        {
            object lockObject;
            lock (lockObject = _args.SyncRoot)
            {
                foreach (Argument arg in _args)
                    if ((arg.ArgumentType & types) == arg.ArgumentType)
                        arg.Value = null;
            }
        }

        /// <summary>
        /// Shortcut that adds, or updates the value of, an In argument.
        /// </summary>
        public void AddArgument(string name, string value)
        {
            AddArgument(new Argument(name, value, ArgumentType.In));
        }

        /// <summary>
        /// If an argument with the same exact name already exists, only its Value is overwritten,
        /// so its type and related state variable stay and no duplicate is added. Otherwise arg
        /// itself is appended at the end of the list.
        /// </summary>
        public void AddArgument(Argument arg)
        {
            ArgHelper.AssertNotNull(arg, "arg");

            object lockObject;
            lock (lockObject = _args.SyncRoot)
            {
                foreach (Argument a in _args)
                {
                    if (a.Name == arg.Name)
                    {
                        a.Value = arg.Value;
                        return;
                    }
                }

                _args.Add(arg);
            }
        }

        /// <summary>
        /// Matching here ignores case, unlike the other lookups. Only the first match is removed,
        /// and when none matches, Remove(null) leaves the list unchanged.
        /// </summary>
        public void RemoveArgument(string name)
        {
            ArgHelper.AssertNotNull(name, "name");
            Argument arg = null;
            object lockObject;
            lock (lockObject = _args.SyncRoot)
            {
                foreach (Argument a in _args)
                    if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        arg = a;
                        break;
                    }
                _args.Remove(arg);
            }
        }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// Joins service type and action name with '#', e.g. service type urn:x:service:Y:1 and
        /// name Z give urn:x:service:Y:1#Z.
        /// </summary>
        public string ActionType
        {
            get { return string.Format("{0}#{1}", Service.ServiceType, Name); }
        }

        public string Namespace
        {
            get { return Service.ServiceType; }
        }

        public IService Service { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Returns a new array snapshot taken under the lock; the Argument objects in it are the
        /// same instances, so setting their values changes this action.
        /// </summary>
        public Argument[] Arguments
        {
            get
            {
                object lockObject;
                lock (lockObject = _args.SyncRoot)
                    return (Argument[])_args.ToArray(typeof(Argument));
            }
        }

        public int ArgumentCount
        {
            get
            {
                object lockObject;
                lock (lockObject = _args.SyncRoot)
                    return _args.Count;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match; returns null when absent rather than throwing, unlike
        /// GetArgumentValue.
        /// </summary>
        public Argument GetArgument(string name)
        {
            ArgHelper.AssertNotNull(name, "name");
            object lockObject;
            lock (lockObject = _args.SyncRoot)
            {
                foreach (Argument arg in _args)
                {
                    if (arg.Name == name)
                        return arg;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the value of the first argument with this exact name by searching the Arguments
        /// snapshot; the nested lock taken by Arguments is reentrant for the same thread. Throws
        /// ArgumentOutOfRangeException when no argument has that name.
        /// </summary>
        public string GetArgumentValue(string name)
        {
            object lockObject;
            lock (lockObject = _args.SyncRoot)
                foreach (Argument arg in Arguments.Where(arg => arg.Name == name))
                    return arg.Value;

            throw new ArgumentOutOfRangeException("name");
        }

        /// <summary>
        /// Converts value with ToString, with null becoming an empty string, then delegates to the
        /// string overload.
        /// </summary>
        public void SetArgumentVaue(string name, object value)
        {
            SetArgumentVaue(name, value != null ? value.ToString() : string.Empty);
        }

        /// <summary>
        /// Only updates an existing argument; an unknown name throws ArgumentOutOfRangeException
        /// instead of adding one.
        /// </summary>
        public void SetArgumentVaue(string name, string value)
        {
            object lockObject;
            lock (lockObject = _args.SyncRoot)
                foreach (Argument arg in _args)
                    if (arg.Name == name)
                    {
                        arg.Value = value;
                        return;
                    }

            throw new ArgumentOutOfRangeException("name");
        }

        /// <summary>
        /// Builds a new action for the same Service and Name holding a copy of each argument, so
        /// values can change independently; Credentials is not carried over.
        /// </summary>
        public object Clone()
        {
            var action = new Action(Service, Name);
            foreach (Argument arg in Arguments)
                action.AddArgument((Argument)arg.Clone());
            return action;
        }

        public override string ToString()
        {
            return string.Format("Action[{0}]", Name);
        }

        /// <summary>
        /// Disposing only clears argument values; the action and its argument list remain usable.
        /// </summary>
        public void Dispose()
        {
            ClearArgumentValues();
        }
    }
}
