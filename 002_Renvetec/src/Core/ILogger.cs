/*
 * Declares severity levels and a logger with one method per level in plain and format-string
 * forms, plus Log, which takes the level as an argument.
 */
namespace Renvetec.Core
{
	/// <summary>
	/// Values rise with severity, Debug lowest and Fatal highest, so levels compare numerically.
	/// </summary>
	public enum Level {//DEBUG 30,000 INFO 40,000 WARN 60,000 ERROR 70,000 FATAL 110,000
        Debug = 30000,
        Info = 40000,
        Warn = 60000,
        Error = 70000,
        Fatal = 110000
    }

    public interface ILogger
    {
        void LogInfo (string message);
        void LogWarn(string message);
		void LogError (string message);
		void LogFatal(string message);
		void LogDebug(string message);
		
        void LogInfoFormat(string message, params object[] args);
        void LogWarnFormat(string message, params object[] args);
		void LogErrorFormat (string message, params object[] args);
		void LogFatalFormat(string message, params object[] args);
		void LogDebugFormat(string message, params object[] args);
		
		void Log(string message, Level level = Level.Info);
    }
}
