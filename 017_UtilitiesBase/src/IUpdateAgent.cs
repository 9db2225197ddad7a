/*
 * Contract for an agent that runs operations on devices. Callers either queue UpdateArgs or start
 * an update over a collection with a chosen method, then follow it through the events and the two
 * counters, and may stop it early. Each per-operation method takes UpdateArgs. Helpers cover
 * logging, SSH shells, script runs and file copies. The agent is IDisposable, so whoever holds it
 * should dispose it.
 */
using System;
using System.Collections;
using SeldaVio.Renvetec;
using Renvetec.Core;
using SeldaVio;
using Renvetec.UPnP;
using Tamir.SharpSsh;

namespace UtilitiesBase
{
	public interface IUpdateAgent : IDisposable
	{
		event EventHandler<UpdateAgent.UpdateExceptionArgs> UpdateError;
		event EventHandler UpdateStarted;
		event EventHandler UpdateProgressChange;
		event EventHandler UpdateCompleted;
		event EventHandler UpdateCancelled;
        event System.EventHandler<EventArgs<LogEntry>> UpdateInfo;

		bool IsUpdating { get; }
		void StopUpdate();
		void StartUpdate(ICollection devices, UpdateAgent.UpdateMethod method);
		void StartUpdate(ICollection devices, UpdateAgent.UpdateMethod method, object data);
		void StartUpdate(UpdateAgent.UpdateMethod method);

		void AddUpdate(UpdateArgs args);
        IRootDevice UpdateDevice { get; }
		/// <summary>
		/// Together with UpdatesComplete this gives a listener of UpdateProgressChange its
		/// progress: for example, 3 complete out of 12 total is one quarter done.
		/// </summary>
		int TotalUpdates { get; }
		int UpdatesComplete { get; }
		void ClearUpdates();

		void ResetSync(UpdateArgs args);
		void MarkOnline(UpdateArgs args);
		void DeleteDevice(UpdateArgs args);
		void UpdateDescription(UpdateArgs args);
		void UpdateDranetiaConfig(UpdateArgs args);
		void ScpFilesTo(UpdateArgs args);
		void ScpFilesFrom(UpdateArgs args);
		/// <summary>
		/// This overload takes an open shell, the device, the remote file paths and a local path
		/// directly, instead of packing them into UpdateArgs.
		/// </summary>
		void ScpFilesFrom(SshShell shell, RenvetecDevice device, string[] remoteFiles, string localPath);
		void RemoveAttribute(UpdateArgs args);
		void SetAttribute(UpdateArgs args);
		void EnableCameraAudio(UpdateArgs args);
		void DisableCameraAudio(UpdateArgs args);
		void EnableMotionDetection(UpdateArgs args);
		void DisableMotionDetection(UpdateArgs args);
        void EnableTermination(UpdateArgs args);
        void DisableTermination(UpdateArgs args);
        void GetNvrAssocsAndNames(UpdateArgs args);
        void GetNvrAssocs(UpdateArgs args);
        void GetNvrNames(UpdateArgs args);

		int MaxUpdatesPerSecond { get; set; }
		int UpdateThreads { get; set; }
		bool UpdateRealFriendlyNames { get; set; }

		void LogInfo(RenvetecDevice device, string info);
		void LogError(RenvetecDevice device, string info);
		void LogError(RenvetecDevice device, Exception ex, string info);
		bool EnsureSystemManager(RenvetecDevice device);
		bool EnsureDeviceDescription(RenvetecDevice device);
		bool EnsureSoftwareUpdate(RenvetecDevice device);
        SshShell CreateShell(RenvetecDevice device);
		/// <summary>
		/// The overloads differ in whether they reuse a caller-supplied SshShell, whether they pass
		/// output back through ref result, and whether they log errors; logErrors defaults to true
		/// where it is optional.
		/// </summary>
		int RunScript(RenvetecDevice device, string script, bool logErrors = true);
		int RunScript(RenvetecDevice device, string script, ref string result);
		int RunScript(RenvetecDevice device, string script, bool logErrors, ref string result);
		void RunScript(RenvetecDevice device, SshShell shell, string script, ref string result, ref int exitCode);
		void RunScript(RenvetecDevice device, SshShell shell, string script, bool logErrors, ref string result, ref int exitCode);
	}
}
