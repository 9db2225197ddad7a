/*
 * Hosts the stream settings view as a utilities module: the constructor binds the injected view
 * model as the data context, and the module properties report a fixed name, order and access
 * flags, with IsActive passed straight through to the view model. IsAvailable weighs those flags
 * against the injected authorization. Small LINQ helpers turn sequences into distinct sorted
 * values or filter lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;

namespace QuaviZa.StreamSettings
{
	[Renvetec.Core.UsedImplicitly]
	public partial class StreamSettings : IUtilitiesModule
	{
		private readonly IAuthorization _authorization;

		private StreamSettingsViewModel _viewModel;
		public StreamSettingsViewModel ViewModel
		{
			get { return _viewModel; }
			private set { _viewModel = value; }
		}

		private DevicePair[] _selectedDevices;
		private IUtilitiesMenuItem[] _menuItems;
		private IMainWindow _mainWindow;

		public StreamSettings( StreamSettingsViewModel viewModel, IAuthorization authorization )
		{
			InitializeComponent();

			// IsActive reads and writes this same view model, so it must be non-null for IsActive
			// to work.
			DataContext = ViewModel = viewModel;
			_authorization = authorization;
		}

		#region IUtilitiesModule

		public string ModuleName
		{
			get { return "Stream Settings"; }
		}

		public int ModuleOrder
		{
			get { return 2; }
		}

		public bool RequiresAdmin
		{
			get { return true; }
		}

		public bool RequiresInternalVersion
		{
			get { return false; }
		}

		public bool IsHiddenModule
		{
			get { return false; }
		}

		public bool IsActive
		{
			get { return ViewModel.IsActive; }
			set { ViewModel.IsActive = value; }
		}

		public DevicePair[] SelectedDevices
		{
			get { return _selectedDevices; }
			private set { _selectedDevices = value; }
		}

		public virtual bool IsAvailable
		{
			get
			{
                // Checks run in order: an internal version always grants access; otherwise, since
                // RequiresInternalVersion is false and RequiresAdmin is true, only admins get the
                // module.
                if (_authorization.InternalVersion) return true;

                if (RequiresInternalVersion) return false;

				if (RequiresAdmin && !_authorization.IsAdmin) return false;

				return true;
			}
		}

		public bool CanDisable
		{
			get { return true; }
		}

		public IUtilitiesMenuItem[] MenuItems
		{
			get { return _menuItems; }
			private set { _menuItems = value; }
		}

		public IMainWindow MainWindow
		{
			get { return _mainWindow; }
			set { _mainWindow = value; }
		}

		#endregion
	}

	static class StreamSettingsPresenterExtensions
	{
		public static IOrderedEnumerable<T> SelectDistinct<TSource, T>( this IEnumerable<TSource> list, Func<TSource, T> selector )
		{
			// Duplicates are dropped before sorting with the default comparer, so selecting 3, 1,
			// 3 gives 1, 3.
			return list.Select( selector ).Distinct().OrderBy( enc => enc );
		}

		public static IOrderedEnumerable<T> SelectManyDistinct<TSource, T>( this IEnumerable<TSource> list, Func<TSource, IEnumerable<T>> selector )
		{
			return list.SelectMany( selector ).Distinct().OrderBy( enc => enc );
		}

		public static IList<Filter<T>> ToFilterList<T>( this IEnumerable<T> items )
		{
			return items.Select( item => new Filter<T>( item ) ).ToList();
		}
	}
}
