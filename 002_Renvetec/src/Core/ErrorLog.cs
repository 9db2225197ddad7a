using System;
using System.Diagnostics;

namespace Renvetec.Core
{
    /// <summary>
    /// This class can be use instead of the System.Diagnostics.EventLog. The interface
    /// is made to be quite specific. This class can work directly with exception
    /// objects. It's a singleton, therefore there is no need to keep more than one
    /// around.
    /// </summary>
    public sealed class ErrorLog
    {

        #region Type members
        private bool _enabled;
        private int _eventId;
        private string _eventSourceName;
        public static readonly string ErrorLogName = "Application";
        #endregion

        #region Events
        /// <summary>
        /// Occurs when the <see cref="Enabled"/> value changes.
        /// </summary>
        public static event EventHandler EnabledChanged;
        #endregion

        #region Singleton implementation

        /// <summary>
        /// Holding the instance in a nested class ties its construction to the first read of
        /// Instance rather than to ErrorLog's other static members.
        /// </summary>
        private class InstanceClass
        {
            internal static readonly ErrorLog Instance = new ErrorLog();
        }

        private ErrorLog()
        {
            // Fields are set directly: going through the static properties here would read
            // Instance again while it is still being constructed.
            _eventSourceName = AppDomain.CurrentDomain.FriendlyName;
            _eventId = 1000;
            _enabled = true;

            // Creating an event source needs administrative rights; without them logging stays off
            // and entries go only to Trace (and the console on Mono). Any other exception escapes
            // the type initializer, after which every access to Instance throws
            // TypeInitializationException.
            try
            {
                // check if the event source exists. try to create one if it doesn't.
                if (!EventLog.SourceExists(_eventSourceName))
                {
                    EventLog.CreateEventSource(_eventSourceName, ErrorLogName);
                }

            }
            catch (System.UnauthorizedAccessException)
            {
                _enabled = false;    // not enough rights to read the event log.
            }
            catch (System.Security.SecurityException)
            {
                _enabled = false;    // not enough rights to read the event log.
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Write an error entry from an exception. The source of the exception will
        /// be entered as the error message, and the stack trace as additional text.
        /// </summary>
        public static void WriteEntry(Exception ex)
        {
            WriteEntry(ex.GetFormattedException());
        }

        /// <summary>
        /// Write an error message.
        /// </summary>
        public static void WriteEntry(string message)
        {
            WriteEntry(EventSourceName, message, EventLogEntryType.Error, EventId);
        }

        /// <summary>
        /// Write an error message which contains more details than just the
        /// exception itself.
        /// </summary>
        public static void WriteEntry(string message, Exception ex)
        {
            WriteEntry(ex.GetFormattedException(message, null));
        }

        /// <summary>
        /// Write a warning entry from an exception. The source of the exception will
        /// be entered as the error message, and the stack trace as additional text.
        /// </summary>
        public static void WriteWarning(Exception ex)
        {
            WriteWarning(ex.GetFormattedException());
        }

        /// <summary>
        /// Write an warning message.
        /// </summary>
        public static void WriteWarning(string message)
        {
            WriteEntry(EventSourceName, message, EventLogEntryType.Warning, EventId);
        }

        /// <summary>
        /// Write a warning message which contains more details than just the
        /// exception itself.
        /// </summary>
        public static void WriteWarning(string message, Exception ex)
        {
            WriteWarning(ex.GetFormattedException(message, null));
        }

        /// <summary>
        /// Write a debug message. 
        /// </summary>
        public static void WriteDebug(string format, params object[] args)
        {
            // format must match args; a plain message containing braces throws FormatException.
            Trace.WriteLine(string.Format(format, args));
        }

        /// <summary>
        /// Write a debug message which contains more details than just the
        /// exception itself.
        /// </summary>
        public static void WriteDebug(string message, Exception ex)
        {
            // The message goes in as an argument to "{0}", so braces inside it are not parsed as
            // format items.
            WriteDebug("{0}", ex.GetFormattedException(message, null));
        }

        /// <summary>
        /// Write an event entry.
        /// </summary>
        public static void WriteEntry(string message, EventLogEntryType type)
        {
            WriteEntry(EventSourceName, message, type, EventId);
        }

        /// <summary>
        /// Write an event entry.
        /// </summary>
        public static void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            WriteEntry(EventSourceName, message, type, eventId);
        }


        private static void WriteEntry(
            string sourceName,
            string message,
            EventLogEntryType type,
            int id)
        {
            if (Utilities.IsMono)
            {
                System.Console.WriteLine("[{0:G}]: {1}", DateTime.Now, message);
            }

            // Trace receives every message whether or not event logging is enabled.
            Trace.WriteLine(type + ":" + message, sourceName);

            if (!Enabled)
            {
                return;
            }

            // Any failed write turns event logging off through Enabled, raising EnabledChanged; it
            // stays off until Enabled is set to true again. SystemException must remain the last
            // catch, since both exceptions above derive from it.
            try
            {
                EventLog.WriteEntry(sourceName, message, type, id);
            }
            catch (System.InvalidOperationException)
            {
                // error writing to event log.
                Enabled = false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // error writing to event log.
                Enabled = false;
            }
            catch (System.SystemException)
            {
                // error writing to event log.
                Enabled = false;
            }
        }
        #endregion

        #region Public properties

        private static ErrorLog Instance { get { return InstanceClass.Instance; } }

        /// <summary>
        /// This is the application name which will show up in the event log.
        /// The default value is the friendly name of the current app domain.
        /// </summary>
        public static string EventSourceName
        {
            get
            {
                return Instance._eventSourceName;
            }

            // The new name is stored even when creating its source fails; those failures are
            // swallowed.
            set
            {
                if (Instance._eventSourceName == value)
                {
                    return;
                }

                Instance._eventSourceName = value;

                try
                {
                    // check if the event source exists. try to create one if it doesn't.
                    if (!EventLog.SourceExists(value))
                    {
                        EventLog.CreateEventSource(value, ErrorLogName);
                    }
                }
                catch (ArgumentException)
                {
                    // no rights to create event sources.
                }
                catch (System.UnauthorizedAccessException)
                {
                    // no rights to create event sources.
                }
                catch (System.Security.SecurityException)
                {
                    // no rights to create event sources.
                }
            }
        }

        /// <summary>
        /// This is the event number that will get written with each event entry.
        /// The default value is 1000.
        /// </summary>
        public static int EventId
        {
            get
            {
                return Instance._eventId;
            }

            // Stored without a range check; an id that EventLog.WriteEntry rejects (outside
            // 0..65535) makes the write throw and disables logging.
            set
            {
                Instance._eventId = value;
            }
        }

        /// <summary>
        /// If true, then entries will be written to the windows event log.
        /// If false, then logging is disabled. The default is true.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                return Instance._enabled;
            }

            set
            {
                // Setting the current value again raises no event.
                if (Instance._enabled == value)
                {
                    return;
                }

                Instance._enabled = value;

                OnEnabledChanged();
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Handlers get the singleton as sender; a handler exception propagates to whoever set
        /// Enabled, including a logging call whose write failed.
        /// </summary>
        private static void OnEnabledChanged()
        {
            if (EnabledChanged != null)
            {
                EnabledChanged(Instance, EventArgs.Empty);
            }
        }
        #endregion
    }
}
