using System.Windows.Forms;

namespace Renvetec.Controls
{
	/// <summary>
	/// Summary description for WebBrowserEx.
	/// </summary>
	public class WebBrowserEx : System.Windows.Forms.UserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public WebBrowserEx()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// components is null when InitializeComponent has not run, so it is checked before
				// disposing.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			// The base class must always be disposed, whether or not disposing is true.
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
