using System;
using System.Diagnostics;
using System.Security;

namespace Renvetec.Core
{
    /// <summary>
    /// Process-wide singleton reached only through static members; the private constructor runs
    /// once, on first use of Instance.
    /// </summary>
    public sealed class ErrorLog
    {
        public static readonly string ErrorLogName = "Application";

        bool _enabled;
        int _eventId;
        string _eventSourceName;

        ErrorLog()
        {
            // The source defaults to the current domain's friendly name, so entries are attributed
            // to whichever domain first touches this class.
            _eventSourceName = AppDomain.CurrentDomain.FriendlyName;
            _eventId = 1000;
            _enabled = true;

            try
            {
                // Skip creation and assume our event source already exists beforehand with the properly case formatting
                if (!EventLog.SourceExists(_eventSourceName))
                    EventLog.CreateEventSource(_eventSourceName, ErrorLogName);
            }
            catch (UnauthorizedAccessException)
            {
                // Without rights to query or create sources, logging stays disabled for the whole
                // process.
                _enabled = false;
            }
            catch (SecurityException)
            {
                _enabled = false;
            }
        }

        #region Static Members

        public static void WriteEntry(Exception ex)
        {
            WriteEntry(ex.GetFormattedException());
        }

        public static void WriteEntry(string message)
        {
            WriteEntry(EventSourceName, message, EventLogEntryType.Error, EventId);
        }

        public static void WriteEntry(string message, Exception ex)
        {
            WriteEntry(ex.GetFormattedException(message));
        }

        public static void WriteWarning(Exception ex)
        {
            WriteWarning(ex.GetFormattedException());
        }

        public static void WriteWarning(string message)
        {
            WriteEntry(EventSourceName, message, EventLogEntryType.Warning, EventId);
        }

        public static void WriteWarning(string message, Exception ex)
        {
            WriteWarning(ex.GetFormattedException(message));
        }

        public static void WriteDebug(string format, params object[] args)
        {
            Trace.WriteLine(String.Format(format, args));
        }

        public static void WriteDebug(string message, Exception ex)
        {
            WriteDebug("{0}", ex.GetFormattedException(message));
        }

        public static void WriteEntry(string message, EventLogEntryType type)
        {
            WriteEntry(EventSourceName, message, type, EventId);
        }

        public static void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            WriteEntry(EventSourceName, message, type, eventId);
        }

        static void WriteEntry(string sourceName, string message, EventLogEntryType type, int id)
        {
            // Under Mono the message is also echoed to the console, then still goes through the
            // trace and event-log path below.
            if (Utilities.IsMono)
                Console.WriteLine("[{0:G}]: {1}", DateTime.Now, message);

            #region Debug Trace
            Trace.WriteLine(type + ":" + message, sourceName);
            #endregion // Debug Trace

            // Failures here are swallowed so that logging an error can never throw out of an
            // unhandled-exception handler.
            try
            {
                EventLog.WriteEntry(sourceName, message, type, id);
            }
            catch (InvalidOperationException)
            {
                // Username does not have permission to write to event log so 
                // there is no point in retrying the write until an app restart.
                Enabled = false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Username does not have permission to write to event log so 
                // there is no point in retrying the write until an app restart.
                Enabled = false;
            }
            catch (SystemException)
            {
                // Username does not have permission to write to event log so 
                // there is no point in retrying the write until an app restart.
                Enabled = false;
            }
        }

        /// <summary>
        /// Reading this property is what triggers construction, including the event-source check in
        /// the constructor.
        /// </summary>
        static ErrorLog Instance
        {
            get { return InstanceClass.Instance; }
        }

        // Single instance event source name repository
        public static string EventSourceName
        {
            get { return Instance._eventSourceName; }
            // Changing the name re-runs the source check; failures are ignored, so a later write
            // may still fail and switch Enabled off.
            set
            {
                // Assigning the same name again skips the registry lookup.
                if (Instance._eventSourceName == value)
                    return;

                Instance._eventSourceName = value;

                try
                {
                    // Skip creation and assume our event source already exists beforehand with the properly case formatting
                    if (!EventLog.SourceExists(value))
                        EventLog.CreateEventSource(value, ErrorLogName);
                }
                catch (ArgumentException)
                {
                    // We can skip creating the event source if there was an ArgumentException, we only need it to exist for our use.
                }
                catch (UnauthorizedAccessException)
                {
                    // Username does not have permission to write to event log so 
                    // there is no point in retrying the write until an app restart.
                }
                catch (SecurityException)
                {
                    // We can skip creating the event source if there was a SecurityException, we only need it to exist for our use.
                }
            }
        }

        // Single instance event ID repository
        public static int EventId
        {
            get { return Instance._eventId; }
            set { Instance._eventId = value; }
        }

        /// <summary>
        /// Writes do not consult this flag; it only records that the event log was found unusable
        /// and raises EnabledChanged.
        /// </summary>
        public static bool Enabled
        {
            get { return Instance._enabled; }
            set
            {
                // EnabledChanged fires only on an actual change, so repeated write failures raise
                // it once.
                if (Instance._enabled == value)
                    return;

                Instance._enabled = value;
                OnEnabledChanged();
            }
        }

        static void OnEnabledChanged()
        {
            if (EnabledChanged != null)
                EnabledChanged(Instance, EventArgs.Empty);
        }

        /// <summary>
        /// Handlers receive the singleton as sender, not null.
        /// </summary>
        public static event EventHandler EnabledChanged;

        #endregion

        // Singleton object
        class InstanceClass
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static InstanceClass()
            {
            }

            /// <summary>
            /// Initialised lazily and thread-safely by the runtime on first access to
            /// InstanceClass.
            /// </summary>
            internal static readonly ErrorLog Instance = new ErrorLog();
        }
    }
}
