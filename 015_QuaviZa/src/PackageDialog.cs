/*
 * Shows a modal progress dialog while a background job loads a list of package files into a shared
 * Packages collection. LoadPackages resets the counters and opens the dialog; the dialog becoming
 * visible starts the job, which loads each file in order, reports errors and progress back on the
 * UI thread, then closes the dialog. Closing while the job still runs asks for confirmation and
 * cancels the job. Once ShowDialog returns, PackagesLoaded holds every package that loaded
 * successfully.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using QuaviZa;
using Renvetec.Threading;
using UtilitiesBase;

namespace QuaviZa
{
	public class PackageDialog : Form
	{
		private string[] _fileNames;
		private int _packageCount;
	    /// <summary>
	    /// Set when the dialog is shown and cleared by OnComplete, so a non-null value means a load
	    /// may still be running.
	    /// </summary>
	    private Job _packageLoadThread;
		private int _packageProgress;
		private Packages _packages;
		private Button btnCancel;
		private Label lblMessage;
		private Label lblProgress;
        private ProgressBar pb;
		/// <summary>
		/// Filled by the worker thread and read by the caller through PackagesLoaded after the
		/// dialog has closed.
		/// </summary>
		private readonly ArrayList _packagesLoaded = new ArrayList();

		public PackageDialog()
		{
		    InitializeComponent();
		}

		private void PackageDialog_Closing(object sender, CancelEventArgs e)
		{
			if ((_packageLoadThread != null) && !_packageLoadThread.IsComplete )
			{
				// Answering No sets e.Cancel, so the dialog stays open and loading continues.
				e.Cancel = MessageBox.Show(this, "Are you sure you want to stop loading the packages?", "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes;
				if (!e.Cancel && (_packageLoadThread != null))
				{
                    _packageLoadThread.Cancel();
				}
			}
		}

		private void PackageDialog_VisibleChanged(object sender, EventArgs e)
		{
		    // Hiding the dialog also raises VisibleChanged, so only the change to visible starts a
		    // load.
		    if (!Visible) return;
            OnStart();

            _packageLoadThread = (Job)new ThreadStart(RunThread);
            _packageLoadThread.Name = "PackageLoadThread";
            _packageLoadThread.Start();
		}

        public void LoadPackages(IWin32Window owner, Packages packages, string[] fileNames)
        {
            _packages = packages;
            _fileNames = fileNames;
            _packageProgress = 0;
            _packageCount = fileNames.Length;
            _packagesLoaded.Clear();
            // ShowDialog blocks until the dialog closes, so the caller can read PackagesLoaded as
            // soon as this returns.
            ShowDialog(owner);
        }

		private void RunThread()
		{
			foreach (string fileName in _fileNames)
			{
				try
				{
                    // A .zip file can contribute several packages, so AddRange is used; any other
                    // file is loaded as a single package.
                    if (fileName.ToLower().EndsWith(".zip"))
                        _packagesLoaded.AddRange(_packages.AddZippedPackages(fileName));
                    else
                    {
                        var package = _packages.AddPackage(fileName);
                        _packagesLoaded.Add(package);
                    }
				}
                catch (ThreadInterruptedException)
                {
                    // Rethrown rather than reported, so an interrupt ends the loop instead of
                    // showing an error box.
                    throw;
                }
                catch (Exception ex)
				{
					string msg = string.Format("An error occurred loading package '{0}'. {1}", fileName, ex.Message);
					OnError(this, new UnhandledExceptionEventArgs(new Exception(msg), false));
				}
				// Failed files are counted as well, so the bar still reaches the total.
				_packageProgress++;
				OnProgressChange();
			}

			OnComplete();
			// BeginInvoke queues Close on the UI thread without making the worker wait for it.
			BeginInvoke(new ThreadStart(Close));
		}

		private void OnError(object sender, UnhandledExceptionEventArgs e)
		{
			if( InvokeRequired )
			{
                // Invoke blocks the worker until the user dismisses the message box, so loading
                // pauses on each error.
                Invoke(new UnhandledExceptionEventHandler(OnError), new [] { sender, e });
			}
			else
				MessageBox.Show(this, ((Exception)e.ExceptionObject).Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
		}

		private void OnStart()
		{
			if( InvokeRequired )
			{
				Invoke(new ThreadStart(OnStart));
			}
			else
			{
				pb.Value = 0;
				lblProgress.Text = string.Format("{0:N0} / {1:N0} packages loaded...", _packageProgress, _packageCount);
			}
		}

		private void OnProgressChange()
		{
			if( InvokeRequired )
			{
				Invoke(new ThreadStart(OnProgressChange));
			}
			else
			{
				// Example: 3 of 4 files done with a Maximum of 100 gives 0.75 × 100 = 75; any
				// result above Maximum is capped.
				var percent = (float)_packageProgress / (float)_packageCount;
				var value = (int)Math.Round(percent * pb.Maximum);
				pb.Value =  value > pb.Maximum
                                ? pb.Maximum
                                : value;
				lblProgress.Text = string.Format("{0:N0} / {1:N0} packages loaded...", _packageProgress, _packageCount);
			}
		}

		private void OnComplete()
		{
			if( InvokeRequired )
			{
				Invoke(new ThreadStart(OnComplete));
			}
			else
			{
				// Cleared first so the Closing handler no longer asks for confirmation when the
				// dialog closes.
				_packageLoadThread = null;
				pb.Value = 100;
				lblProgress.Text = string.Format("{0:N0} / {1:N0} packages loaded...", _packageProgress, _packageCount);
			}
		}

		public Package[] PackagesLoaded
		{
			get
			{
                return (Package[])_packagesLoaded.ToArray(typeof(Package));
			}
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.pb = new System.Windows.Forms.ProgressBar();
			this.lblMessage = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblProgress = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// pb
			// 
			this.pb.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
			this.pb.Location = new System.Drawing.Point(8, 56);
			this.pb.Name = "pb";
			this.pb.Size = new System.Drawing.Size(376, 23);
			this.pb.TabIndex = 0;
			this.pb.Tag = "";
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(8, 8);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(456, 24);
			this.lblMessage.TabIndex = 1;
			this.lblMessage.Text = "Loading package(s)... Please wait...";
			this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnCancel.Location = new System.Drawing.Point(392, 56);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "&Cancel";
			// 
			// lblProgress
			// 
			this.lblProgress.Location = new System.Drawing.Point(8, 40);
			this.lblProgress.Name = "lblProgress";
			this.lblProgress.Size = new System.Drawing.Size(376, 16);
			this.lblProgress.TabIndex = 3;
			// 
			// PackageDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(472, 86);
			this.Controls.Add(this.lblProgress);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.pb);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PackageDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Package Load Progress";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.PackageDialog_Closing);
			this.VisibleChanged += new System.EventHandler(this.PackageDialog_VisibleChanged);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
