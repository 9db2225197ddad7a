/*
 * Runs user scripts against devices. ScriptRunner turns update arguments into ScriptData, logs any
 * failure against the device, and asks for non-global script variables through dialogs on the UI
 * thread under a shared static lock. SshScriptRunner first calls BeforeExecute, which may replace
 * the data with a prompted copy. It then opens an SSH shell through the update agent, exports the
 * variables, runs the script and logs its output. Next it copies declared output files back and
 * deletes any marked for deletion. AfterExecute runs last and is skipped when the connection fails
 * or an exception escapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using SeldaVio;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
	abstract class ScriptRunner : IScriptRunner
	{
	    /// <summary>
	    /// Static, so all runner instances and subclasses share it and only one variable-prompt
	    /// sequence runs at a time, even when several devices execute in parallel.
	    /// </summary>
	    private static readonly object ScriptPromptLock = new object();

	    protected readonly IUpdateAgent UpdateAgent;
	    private readonly ISmRegistrationInfo _smRegistrationInfo;

	    public abstract void Execute(ScriptData script, RenvetecDevice device);
	    public abstract bool SupportsScript(Script script);

		public ScriptRunner(IUpdateAgent updateAgent, ISmRegistrationInfo smRegistrationInfo)
		{
			UpdateAgent = updateAgent;
		    _smRegistrationInfo = smRegistrationInfo;
		}

        public virtual bool CanExecute(Script script, RenvetecDevice device)
        {
            return true;
        }

		public virtual void Execute(UpdateArgs args)
		{
			// The payload may be a ScriptData or a bare Script; anything else throws here, outside
			// the try below, so the caller sees it instead of the log.
			var data = args.Data as ScriptData;

			if (data == null)
			{
				var script = args.Data as Script;

				if (script == null)
					throw new ArgumentException("Invalid information passed to RunScript(). Could not parse out script data.");

				data = new ScriptData(script);
			}

			try
			{
			    // Exceptions from the subclass run are logged against the device and not rethrown.
			    Execute(data, args.RenvetecDevice);
			}
			catch (Exception ex)
			{
				UpdateAgent.LogError(args.RenvetecDevice, ex, "An error occurred while attempting to run script.");
			}
		}

		protected bool PromptForNonGlobalVariables(RenvetecDevice device, ScriptData data)
		{
			lock (ScriptPromptLock)
			{
				var canceled = false;

				// A window with no handle or already disposed counts as a cancel. Invoke is
				// synchronous, so the lambda has set canceled before it is read.
				if (data.ParentWindow.IsHandleCreated && !data.ParentWindow.IsDisposed)
				{
					data.ParentWindow.Invoke((ThreadStart)(() =>
					{
						var vars = data.Script.Variables.Where(v => !v.Global);

						canceled = !PromptForVariables(data, vars, device);
					}));
				}
				else
					return false;

			    return !canceled;
			}
		}

		protected bool PromptForScriptVariable(ScriptData data, ScriptVariable variable, RenvetecDevice device = null)
		{
			string title;

			if (device != null)
			    title = $"Device: {_smRegistrationInfo.GetFriendlyName(device)} ({device.IPAddress}), Variable: {variable.Name}";
			else
                title = $"Variable: {variable.Name}";

			if (variable.UsesEnumeration)
			{
				using (var dlg = new EnumDialog(variable.Enumeration))
				{
					dlg.Text = title;
					dlg.Prompt = variable.PromptOrDefault;
					dlg.Value = variable.DefaultValue;

					dlg.FormBorderStyle = FormBorderStyle.Sizable;
					dlg.StartPosition = FormStartPosition.CenterParent;
					dlg.Size = new System.Drawing.Size(400, 150);

					if (dlg.ShowDialog(data.ParentWindow) != DialogResult.OK)
						return false;

					// Dictionary Add throws on a duplicate name; PromptForVariables skips names
					// already present, so this only adds new keys.
					data.Variables.Add(variable.Name, dlg.Value);
				}
			}
			else
			{
				using (var dlg = new InputDialog())
				{
					dlg.Text = title;
					dlg.Prompt = variable.PromptOrDefault;
					dlg.Value = variable.DefaultValue;

					dlg.FormBorderStyle = FormBorderStyle.Sizable;
					dlg.StartPosition = FormStartPosition.CenterParent;
					dlg.Size = new System.Drawing.Size(400, 150);

					if (dlg.ShowDialog(data.ParentWindow) != DialogResult.OK)
						return false;

					data.Variables.Add(variable.Name, dlg.Value);
				}
			}

			return true;
		}

		public virtual bool PromptForVariables(ScriptData data, IEnumerable<ScriptVariable> variables, RenvetecDevice device = null)
		{
			foreach (var variable in variables)
			{
				if (data.Variables.ContainsKey(variable.Name))
					continue;

				// The first cancelled dialog stops the loop. Values entered before it stay in
				// data.Variables.
				if (!PromptForScriptVariable(data, variable, device))
				    return false;
			}

			return true;
		}

		protected virtual bool BeforeExecute(ref ScriptData data, RenvetecDevice renvetecDevice)
		{
			if (data.Script.HasNonGlobalVariables)
			{
				ArgHelper.AssertNotNull(data.ParentWindow, "ParentWindow");

				// Because data is passed by ref, the caller goes on with this copy.
				data = new ScriptData(data); // make a copy so we only prompt once when executing on multiple devices

			    if (!PromptForNonGlobalVariables(renvetecDevice, data))
                    return false;
			}

            return true;
		}

		protected virtual void AfterExecute(ScriptData data, RenvetecDevice renvetecDevice)
		{
			// Only clears the flag when the script asks for it; it never sets a device online.
			if (data.Script.MakeDeviceOffline)
				renvetecDevice.IsOnline = false;
		}
	}

	internal class SshScriptRunner : ScriptRunner
	{
		public SshScriptRunner(IUpdateAgent updateAgent, ISmRegistrationInfo smRegistrationInfo)
			: base(updateAgent, smRegistrationInfo)
		{
		}

		public override void Execute(ScriptData data, RenvetecDevice renvetecDevice)
		{
			if (!BeforeExecute(ref data, renvetecDevice))
				return;

			string returnData = string.Empty;
			int exitStatus = 0;

			SshShell shell = null;

			try
			{
			    shell = UpdateAgent.CreateShell(renvetecDevice);

				if (!shell.Connected)
				{
					UpdateAgent.LogError(renvetecDevice, "Unable to establish SSH connection with device. Please ensure that SSH is enabled via the web interface on the device.");
					return;
				}

				foreach (var variable in data.Variables)
				{
					// Single quotes are escaped for the shell, so it's becomes 'it'\''s'.
					shell.WriteLine(string.Format("export {0}='{1}'", variable.Key, variable.Value.Replace("'", "'\\''")));
					shell.Expect();
				}

			    // One-time scripts also log their full contents, because they have no stored name
			    // to identify them.
			    if (data.Script.Name == "One-time Script")
			        SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Running script '{0}', '{1}'", data.Script.Name, data.Script.Contents);
			    else
			        SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Running script '{0}'", data.Script.Name);

				UpdateAgent.RunScript(renvetecDevice, shell, data.Script.Contents, ref returnData,  ref exitStatus);

				SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Script '{0}' completed with return code {1}", data.Script.Name, exitStatus);

				if (!string.IsNullOrEmpty(returnData))
				{
					if (exitStatus == 0)
						UpdateAgent.LogInfo(renvetecDevice, returnData.Replace("\u0007", ""));
					else
						UpdateAgent.LogError(renvetecDevice, returnData.Replace("\u0007", ""));
				}

				if (data.Script.HasOutput && !String.IsNullOrEmpty(data.OutputPath))
				{
				    try
				    {
				        var files = new ArrayList();

                        foreach (var output in data.Script.Output)
                        {
                            // Paths containing any of [ ] ? * are added without the existence
                            // check. Other paths are added only when SSH.FileExists reports them.
                            if (SSH.FileExists(shell, output.RemotePath) || "[]?*".Any(c => output.RemotePath.Contains(c)))
                                files.Add(output.RemotePath);
                        }

                        UpdateAgent.ScpFilesFrom(shell, renvetecDevice, (string[])files.ToArray(typeof(string)), data.OutputPath);
                    }
                    finally
				    {
				        // In a finally, so outputs marked Delete are removed with rm -rf even if
				        // the copy failed or the file was never found.
				        foreach (var output in data.Script.Output)
				        {
				            if (output.Delete)
				                SSH.SendCommand(shell, "rm -rf " + output.RemotePath);
				        }
				    }
				}
			}
			finally
			{
				// The shell is disposed only while it is still connected.
				if (shell != null && shell.Connected)
					shell.Dispose();
			}

			AfterExecute(data, renvetecDevice);
		}

		public override bool SupportsScript(Script script)
		{
			// Handles every script except device actions.
			return !script.IsDeviceAction;
		}
	}
}
