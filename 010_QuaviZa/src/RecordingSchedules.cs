/*
 * Hosts the recording schedules view as a utilities module. The injected view model becomes the
 * DataContext, which both ViewModel properties read and write. Activation is forwarded to the view
 * model, and availability is decided from the injected authorization.
 */
using System.Windows;
using System.Windows.Controls;
using SeldaVio.Renvetec;
using ReactiveUI;
using UtilitiesBase;

namespace QuaviZa
{
    public partial class RecordingSchedules : UserControl, IUtilitiesModule, IViewFor<RecordingSchedulesViewModel>
    {
        private readonly IAuthorization _authorization;

        public RecordingSchedules(RecordingSchedulesViewModel view, IAuthorization authorization)
        {
            InitializeComponent();
            DataContext = ViewModel = view;
            _authorization = authorization;
        }

        public IMainWindow MainWindow { get; set; }

        object IViewFor.ViewModel
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        public RecordingSchedulesViewModel ViewModel
        {
            // The hard cast requires DataContext to hold a RecordingSchedulesViewModel or null;
            // any other object set through the untyped property throws here.
            get { return (RecordingSchedulesViewModel) DataContext; }
            set { DataContext = value; }
        }

        public string ModuleName { get { return "Schedules"; } }
        public int ModuleOrder { get { return 9; } }
        public bool RequiresAdmin { get { return true; } }
        public bool RequiresInternalVersion { get { return false; } }
        public bool IsHiddenModule { get { return false; } }

        public bool IsActive
        {
            get { return ViewModel.IsActive; }
            set { ViewModel.IsActive = value; }
        }

        public DevicePair[] SelectedDevices { get; private set; }

        public bool IsAvailable
        {
            get
            {
                // An internal version unlocks the module outright; otherwise, because
                // RequiresAdmin is true, only administrators get it.
                if (_authorization.InternalVersion) return true;
                if (RequiresInternalVersion) return false;
                if (RequiresAdmin && !_authorization.IsAdmin) return false;
                return true;
            }
        }

        public bool CanDisable { get { return true; } }
        /// <summary>
        /// A fresh empty array is returned on each read, so the module contributes no menu items.
        /// </summary>
        public IUtilitiesMenuItem[] MenuItems { get { return new IUtilitiesMenuItem[0]; } }
    }
}
