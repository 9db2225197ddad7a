/*
 * Hosts a ScheduleViewModel kept in DataContext and forwards two GotFocus handlers to the view
 * model's FocusOnTime and FocusOnCameras commands, passing the control that received focus as the
 * command parameter.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;

namespace QuaviZa
{
    public partial class ScheduleView : UserControl, IViewFor<ScheduleViewModel>, IActivatable
    {
        public ScheduleView()
        {
            InitializeComponent();
        }
        #region ViewModel

        public ScheduleViewModel ViewModel
        {
            // Both ViewModel properties share DataContext; a DataContext of another type makes
            // this cast throw InvalidCastException.
            get { return (ScheduleViewModel)DataContext; }
            set { DataContext = value; }
        }

        object IViewFor.ViewModel
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        #endregion


        private void TimeConfigGotFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel;
            // With no DataContext set, the focus event is dropped instead of throwing.
            if (viewModel == null) return;

            viewModel.FocusOnTime.Execute(sender);
        }

        private void CameraListGotFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel;
            if (viewModel == null) return;

            viewModel.FocusOnCameras.Execute(sender);
        }
    }
}
