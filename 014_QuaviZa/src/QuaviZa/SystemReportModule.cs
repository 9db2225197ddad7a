/*
 * A WinForms module lets the user pick a report generator and an export format, builds a report,
 * previews it as HTML in an embedded browser, and saves it to a file. The Generate button disables
 * the controls and runs the chosen generator on a background task. ReportComplete then moves back
 * to the UI thread, writes an HTML copy under Configuration.PublicPath, navigates the browser to
 * it and re-enables the controls. Export first generates synchronously if no report exists, then
 * configures the save dialog for the chosen format and writes through a format-specific
 * ReportVisitor. The Report property is the shared state between these paths, and deactivation
 * clears it.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Reporting;
using UtilitiesBase;
using System.Threading.Tasks;
using Renvetec.Reporting;
using UtilitiesBase.Reporting;

namespace QuaviZa
{
	[Renvetec.Core.UsedImplicitly]
	public class SystemReportModule : UtilitiesModule
	{
		/// <summary>
		/// Each generator becomes one item in cboReportType, and the selected item is cast back to
		/// IReportGenerator when generating.
		/// </summary>
		private readonly IReportGenerator[] _reportGenerators;
		private SaveFileDialog _exportDialog;
		private Button btnGenerate;
		private Label label1;
		private Button btnExport;
		private ComboBox cboExportType;
		private Label lblGenerating;
		private Label label2;
		private ComboBox cboReportType;
		private WebBrowser axBrowser;
		/// <summary>
		/// Holds the last generated report; null means nothing is generated yet, which makes export
		/// generate first.
		/// </summary>
		private Report _report;
		/// <summary>
		/// Stays null until AddComponent first runs; everything added is disposed along with the
		/// module.
		/// </summary>
		private Container components = null;

		public SystemReportModule(IReportGenerator[] reportGenerators, IDeviceList deviceList, ISettings settings, IAuthorization authorization, IDeviceFilterProvider deviceFilterProvider)
			: base(deviceList, settings, authorization, deviceFilterProvider)
		{
			_reportGenerators = reportGenerators;
			InitializeComponent();
		}

		protected override void OnInit()
		{
			// Populate supported report types combo box item collection
			cboReportType.Items.AddRange(GetSupportedReportTypes());
			// This assumes at least one generator was supplied, since setting index 0 on an empty
			// combo box throws ArgumentOutOfRangeException.
			cboReportType.SelectedIndex = 0;

			// Populate export format combo box item collection
			cboExportType.Items.AddRange(GetReportFormatsText());
			// GetExportFormats yields Html first, so index 0 preselects the web page format.
			cboExportType.SelectedIndex = 0;
		}

		protected override void OnActiveChanged()
		{
			if (IsActive)
			{
				// When activated we still show a blank browser, generating the report is a manual process
				Navigate("about:blank");
			}
			else
			{
				// When deactivated, we reset the active state back to the initial state completely
				if (Report != null)
				{
					Navigate("about:blank");
					// Clearing the report makes the next export regenerate it instead of reusing
					// stale data.
					Report = null;
				}
			}
		}

		// --------------------------------------------------
		// User interface events
		// --------------------------------------------------

		#region User Interface events

		private void btnGenerate_Click(object sender, EventArgs e)
		{
			// The controls stay disabled until ReportComplete or the task's error handler turns
			// them back on.
			UIEnabled = false;
			CreateReport();
		}

		private void btnExport_Click(object sender, EventArgs e)
		{
			// First check if the report has been generated
			if (!IsGenerated)
			{
				try
				{
					// Here generation runs synchronously on the UI thread, unlike the background
					// task behind the Generate button.
					Report = ((IReportGenerator)cboReportType.SelectedItem).Generate(_deviceList);
				}
				catch (Exception ex)
				{
					Renvetec.Core.ErrorLog.WriteEntry("Error generating report:", ex);
					MainWindow.ShowError(string.Format("Error generating report: {0}", ex.Message), "Error");
					return;
				}
				// This also writes the HTML preview, navigates to it and re-enables the UI, so
				// export leaves the same state as Generate.
				ReportComplete(this, EventArgs.Empty);
			}

			// Then update the export dialog
			UpdateExportDialog();

			// Show the export command dialog
			if (ExportDialog.ShowDialog(this) != DialogResult.OK) return;

			// Only access errors are caught here; an unsupported format is handled inside
			// ExportReport.
			try
			{
				// Finally export the report to the selected file
				ExportReport();
			}
			catch (UnauthorizedAccessException uex)
			{
				Renvetec.Core.ErrorLog.WriteEntry(uex);
				MessageBox.Show(this, "An error occurred exporting the system report.", "Error exporting system report", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void ReportComplete(object sender, EventArgs e)
		{
			// BeginInvoke needs a live window handle, so a disposed or not yet created control
			// just drops the result.
			if (IsDisposed || !IsHandleCreated) return;
			// When called from the generation task, the call is reposted to the UI thread with the
			// same arguments and then returns.
			if (InvokeRequired)
			{
				BeginInvoke(new EventHandler(ReportComplete), sender, e);
				return;
			}
			// For example, a report named "User Roles" is written to PublicPath\UserRoles.html,
			// overwriting any earlier preview.
			string tmpHtml = GetReportHtmlPath(Report);
			try
			{
				using (FileStream fs = File.Create(tmpHtml))
				{
					// The preview is always HTML, whatever the export combo box shows.
					ReportVisitor visitor = GetReportWriterForFormat(ExportFormat.Html, fs);
					visitor.Visit(Report);
					if (visitor is IDisposable)
						((IDisposable)visitor).Dispose();
				}
			}
			catch (UnauthorizedAccessException uex)
			{
				Renvetec.Core.ErrorLog.WriteEntry(uex);
				MessageBox.Show(this, "An error occurred writing the system report to a file.", "Error writing system report", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			// Navigation and re-enabling happen whether or not the write succeeded.
			Navigate(tmpHtml);
			UIEnabled = true;
		}

		#endregion

		// --------------------------------------------------
		// Module business methods
		// --------------------------------------------------

		#region Module business methods

		protected object[] GetSupportedReportTypes()
		{
			// The combo box stores the generators themselves as items, so the text it shows is
			// each generator's ToString.
			return _reportGenerators.Cast<object>().ToArray();
		}

		private void Navigate(string url)
		{
			axBrowser.Navigate(url);
		}

		#endregion

		// --------------------------------------------------
		// Private methods
		// --------------------------------------------------

		#region Private methods

		private void CreateReport()
		{
			// Clear any existing/previous reports
			Report = null;

			// The selection is read on the UI thread before the task starts, so the task never
			// touches the combo box.
			var reportGenerator = (IReportGenerator)cboReportType.SelectedItem;
			// Runs on a thread-pool thread; Report is assigned there, and ReportComplete marshals
			// back to the UI thread.
			Task.Factory.StartNew(() =>
			{
				try
				{
					Report = reportGenerator.Generate(_deviceList);
					ReportComplete(this, EventArgs.Empty);
				}
				catch (Exception ex)
				{
					// The error UI also needs BeginInvoke, so it is skipped if the control can no
					// longer receive it.
					if (IsDisposed || !IsHandleCreated) return;
					BeginInvoke(new System.Threading.ThreadStart(delegate() 
					{
						Renvetec.Core.ErrorLog.WriteEntry("Error generating report:", ex);
						MainWindow.ShowError(string.Format("Error generating report: {0}", ex.Message), "Error");
						UIEnabled = true;
					}));
				}
			});
		}

		private static ReportVisitor GetReportWriterForFormat(ExportFormat format, Stream stream)
		{
			// Excel and MddConfig reach the default branch and throw NotSupportedException, which
			// ExportReport catches.
			switch (format)
			{
				case ExportFormat.Html:
					return new Html5ReportWriter(stream);
				case ExportFormat.PlainText:
					return new PlainTextReportWriter(stream);
				case ExportFormat.CSV: // Comma Seperated
					return new CommaSeparatedReportWriter(stream);
				default:
					throw new NotSupportedException();
			}
		}

		private void ExportReport()
		{
			try
			{
				// File.Create truncates an existing file of the same name.
				using (Stream fs = File.Create(ExportDialog.FileName))
				{
					// Copies the report to a local before writing.
					var report = Report;
					ReportVisitor visitor = GetReportWriterForFormat(ExportFormat, fs);
					visitor.Visit(report);
					if (visitor is IDisposable)
						((IDisposable)visitor).Dispose();
				}
			}
			catch (NotSupportedException)
			{
				// File.Create has already made the file, so the empty file is removed; any error
				// while deleting is ignored.
				MainWindow.ShowError("Report type is not supported.", "Error");
				try
				{
					//if file created empty - delete it
					if (File.Exists(ExportDialog.FileName))
						File.Delete(ExportDialog.FileName);
				}
// ReSharper disable once EmptyGeneralCatchClause
				catch { }
			}
		}

		private void UpdateExportDialog()
		{
			// Resetting the name keeps an earlier export's file name from being offered again.
			ExportDialog.FileName = String.Empty;
			ExportDialog.InitialDirectory = Configuration.PublicPath;
			// Only MddConfig presets a file name; every listed format sets its own extension and
			// filter.
			switch (ExportFormat)
			{
				case ExportFormat.Html:
					ExportDialog.DefaultExt = ".html";
					ExportDialog.Filter = "Web page (.html)|*.html";
					break;
				case ExportFormat.Excel:
					ExportDialog.DefaultExt = ".xls";
					ExportDialog.Filter = "Excel document (.xls)|*.xls";
					break;
				case ExportFormat.PlainText:
					ExportDialog.DefaultExt = ".txt";
					ExportDialog.Filter = "Plain Text (.txt)|*.txt";
					break;
				case ExportFormat.MddConfig:
					ExportDialog.FileName = "NDDConfig.xml";
					ExportDialog.DefaultExt = ".xml";
					ExportDialog.Filter = "Xml document (.xml)|*.xml";
					break;
				case ExportFormat.CSV:
					ExportDialog.DefaultExt = ".csv";
					ExportDialog.Filter = "Comma Seperated|*.csv";
					break;
			}
		}

		#endregion

		#region Public methods

		public string GetReportHtmlPath(object report)
		{
			// Spaces are stripped from the report name to form the file name.
			return Path.Combine(Configuration.PublicPath, GetReportName(report).Replace(" ", "") + ".html");
		}

		private static string GetReportName(object report)
		{
			// Throws InvalidCastException if the argument is not a Report.
			return ((Report)report).Name;
		}

		public void AddComponent(IComponent c)
		{
			if (components == null)
				components = new Container();
			components.Add(c);
		}

		#endregion

		// --------------------------------------------------
		// Static methods
		// --------------------------------------------------

		#region Static methods

		private static object[] GetReportFormatsText()
		{
			// Each format is turned into display text for the combo box; the ExportFormat property
			// parses that text back.
			return GetExportFormats().Select(delegate(ExportFormat format)
			{
				return (object)Enumerations.ToString(format);
			}).ToArray();
		}

		/// <summary>
		/// The yield order sets the combo box order and the default choice.
		/// </summary>
		private static IEnumerable<ExportFormat> GetExportFormats()
		{
			yield return ExportFormat.Html;
			yield return ExportFormat.PlainText;
			yield return ExportFormat.CSV;
		}

		#endregion

		#region Properties

		// --------------------------------------------------
		// Properties
		// --------------------------------------------------

		private bool UIEnabled
		{
			// Write-only: true enables every input and hides the red "Generating Report..." label,
			// and false does the reverse.
			set
			{
				btnGenerate.Enabled = value;
				lblGenerating.Visible = !value;
				cboExportType.Enabled = value;
				cboReportType.Enabled = value;
				btnExport.Enabled = value;
			}
		}

		public override string ModuleName
		{
			get { return "Reporting"; }
		}

		public override int ModuleOrder
		{
			get { return 3; }
		}

		private Report Report
        {
            get { return _report; }
			set { _report = value; }
        }

        public bool IsGenerated { get { return Report != null; } }

		public ExportFormat ExportFormat
		{
			// Parses the selected text back into the enum, so it relies on the same Enumerations
			// mapping that filled the list.
			get { return (ExportFormat)Enumerations.FromString(typeof(ExportFormat), cboExportType.Text); }
		}

		public SaveFileDialog ExportDialog
		{
			get
			{
				// The dialog is created on first use and registered in components so that Dispose
				// releases it.
				if (_exportDialog == null)
				{
					_exportDialog = new SaveFileDialog();
					AddComponent(_exportDialog);
				}
				return _exportDialog;
			}
		}

		#endregion

		#region Windows Forms Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The browser is disposed explicitly; components covers the dialog and anything
				// else added through AddComponent.
				axBrowser.Dispose();
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.btnGenerate = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.btnExport = new System.Windows.Forms.Button();
            this.cboExportType = new System.Windows.Forms.ComboBox();
            this.lblGenerating = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cboReportType = new System.Windows.Forms.ComboBox();
            this.axBrowser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // btnGenerate
            // 
            this.btnGenerate.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnGenerate.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnGenerate.Location = new System.Drawing.Point(217, 422);
            this.btnGenerate.Name = "btnGenerate";
            this.btnGenerate.Size = new System.Drawing.Size(85, 23);
            this.btnGenerate.TabIndex = 2;
            this.btnGenerate.Text = "Generate";
            this.btnGenerate.Click += new System.EventHandler(this.btnGenerate_Click);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(486, 398);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(266, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "Export format:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnExport
            // 
            this.btnExport.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExport.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnExport.Location = new System.Drawing.Point(667, 424);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(85, 23);
            this.btnExport.TabIndex = 4;
            this.btnExport.Text = "Export";
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // cboExportType
            // 
            this.cboExportType.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cboExportType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboExportType.Location = new System.Drawing.Point(489, 424);
            this.cboExportType.Name = "cboExportType";
            this.cboExportType.Size = new System.Drawing.Size(172, 21);
            this.cboExportType.TabIndex = 3;
            // 
            // lblGenerating
            // 
            this.lblGenerating.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblGenerating.AutoSize = true;
            this.lblGenerating.ForeColor = System.Drawing.Color.Red;
            this.lblGenerating.Location = new System.Drawing.Point(345, 429);
            this.lblGenerating.Name = "lblGenerating";
            this.lblGenerating.Size = new System.Drawing.Size(103, 13);
            this.lblGenerating.TabIndex = 8;
            this.lblGenerating.Text = "Generating Report...";
            this.lblGenerating.Visible = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.Location = new System.Drawing.Point(5, 398);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(215, 23);
            this.label2.TabIndex = 9;
            this.label2.Text = "Report type:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cboReportType
            // 
            this.cboReportType.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cboReportType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboReportType.Location = new System.Drawing.Point(8, 424);
            this.cboReportType.Name = "cboReportType";
            this.cboReportType.Size = new System.Drawing.Size(203, 21);
            this.cboReportType.TabIndex = 0;
            // 
            // axBrowser
            // 
            this.axBrowser.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.axBrowser.Location = new System.Drawing.Point(10, 10);
            this.axBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.axBrowser.Name = "axBrowser";
            this.axBrowser.Size = new System.Drawing.Size(742, 386);
            this.axBrowser.TabIndex = 10;
            // 
            // SystemReportModule
            // 
            this.Controls.Add(this.axBrowser);
            this.Controls.Add(this.cboReportType);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblGenerating);
            this.Controls.Add(this.cboExportType);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnGenerate);
            this.Name = "SystemReportModule";
            this.Size = new System.Drawing.Size(760, 456);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
