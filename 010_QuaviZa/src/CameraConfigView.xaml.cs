/*
 * WPF user control with no logic beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace QuaviZa
{
    public partial class CameraConfigView : UserControl
    {
        public CameraConfigView()
        {
            InitializeComponent();
        }
    }
}
