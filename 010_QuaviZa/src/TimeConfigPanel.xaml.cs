using System.Windows.Controls;

namespace QuaviZa
{
    /// <summary>
    /// Interaction logic for TimeConfigPanel.xaml
    /// </summary>
    public partial class TimeConfigPanel : UserControl
    {
        public TimeConfigPanel()
        {
            // Loads the markup's content; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
