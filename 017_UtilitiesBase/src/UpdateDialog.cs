using System;
using System.Drawing;
using System.Windows.Forms;
using Renvetec.Controls;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase
{
	/// <summary>
	/// Shown modally while the update agent works: the message, the progress and a log of what
	/// each device reported. It closes by itself when the run ends with nothing logged; otherwise
	/// it stays open on the log (and the completion message, if asked for) until closed.
	/// </summary>
	public class UpdateDialog : Form
	{
		private readonly IUpdateAgent _updateAgent;
		private readonly ISmRegistrationInfo _smRegistrationInfo;
		private readonly Label _message = new Label { Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleLeft };
		private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Top };
		private readonly ListView _log = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
		private readonly Button _button = new Button { Dock = DockStyle.Bottom, Text = "Cancel" };
		private bool _running;

		public UpdateDialog(IUpdateAgent updateAgent, ISmRegistrationInfo smRegistrationInfo)
		{
			_updateAgent = updateAgent;
			_smRegistrationInfo = smRegistrationInfo;
			Text = "Updating";
			Size = new Size(640, 360);
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			_log.Columns.Add("Type", 90);
			_log.Columns.Add("IP Address", 110);
			_log.Columns.Add("Name", 140);
			_log.Columns.Add("Description", 280);
			Controls.Add(_log);
			Controls.Add(_progress);
			Controls.Add(_message);
			Controls.Add(_button);
			_button.Click += (sender, e) => OnButtonClick();
		}

		public string Message
		{
			get { return _message.Text; }
			set { _message.Text = value; }
		}

		public bool HasLogs
		{
			get { return _log.Items.Count > 0; }
		}

		public bool ShowCompletionMessage { get; set; }
		public string CompletionMessage { get; set; }

		/// <summary>
		/// Clears the log, starts the run once the dialog is up and returns when it is closed; the
		/// message set for the run is cleared then, so the next run shows only its own.
		/// </summary>
		public DialogResult Run(IWin32Window owner, Action start)
		{
			_log.Items.Clear();
			_progress.Value = 0;
			_button.Text = "Cancel";
			_running = true;
			EventHandler progress = (sender, e) => OnUiThread(UpdateProgress);
			EventHandler completed = (sender, e) => OnUiThread(() => OnCompleted(DialogResult.OK));
			EventHandler cancelled = (sender, e) => OnUiThread(() => OnCompleted(DialogResult.Cancel));
			EventHandler<EventArgs<LogEntry>> info = (sender, e) => OnUiThread(() => _log.Items.Add(new LogEntryItem(_smRegistrationInfo, e.Value)));
			Exception error = null;
			EventHandler shown = (sender, e) =>
			{
				try
				{
					start();
				}
				catch (Exception ex)
				{
					error = ex;
					_running = false;
					DialogResult = DialogResult.Abort;
				}
			};
			_updateAgent.UpdateProgressChange += progress;
			_updateAgent.UpdateCompleted += completed;
			_updateAgent.UpdateCancelled += cancelled;
			_updateAgent.UpdateInfo += info;
			Shown += shown;
			try
			{
				var result = ShowDialog(owner);
				if (error != null) throw error;
				return result;
			}
			finally
			{
				Shown -= shown;
				_updateAgent.UpdateProgressChange -= progress;
				_updateAgent.UpdateCompleted -= completed;
				_updateAgent.UpdateCancelled -= cancelled;
				_updateAgent.UpdateInfo -= info;
				ShowCompletionMessage = false;
				Message = string.Empty;
			}
		}

		private void OnUiThread(Action action)
		{
			if (IsDisposed || !IsHandleCreated) return;
			if (InvokeRequired) BeginInvoke(action);
			else action();
		}

		private void UpdateProgress()
		{
			if (_updateAgent.TotalUpdates <= 0) return;
			_progress.Value = Math.Min(100, 100 * _updateAgent.UpdatesComplete / _updateAgent.TotalUpdates);
		}

		private void OnCompleted(DialogResult result)
		{
			if (!_running) return;
			_running = false;
			_progress.Value = 100;
			if (result == DialogResult.OK && ShowCompletionMessage && !string.IsNullOrEmpty(CompletionMessage))
				Message = CompletionMessage;
			if (result == DialogResult.Cancel || (!HasLogs && !ShowCompletionMessage))
				DialogResult = result;
			else
				_button.Text = "Close";
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Closing the window while the run goes on cancels the run; it closes when it stops.
			if (_running)
			{
				e.Cancel = true;
				_updateAgent.StopUpdate();
			}
			base.OnFormClosing(e);
		}

		private void OnButtonClick()
		{
			if (_running)
			{
				_updateAgent.StopUpdate();
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
