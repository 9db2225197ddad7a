using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Envelop;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DragDropActions;

namespace QuaviZa
{
	/// <summary>
	/// Builds the kernel over UtilitiesBase, this program and the module assemblies, loads their
	/// kernel modules, runs the startup tasks and hands out the main window.
	/// </summary>
	public sealed class Bootstrapper : IUtilitiesBootstrapper
	{
		private readonly Kernel _kernel = new Kernel();
		private readonly string _modulePath;

		public Bootstrapper()
			: this(AppConfig.ModulePath)
		{
		}

		public Bootstrapper(string modulePath)
		{
			_modulePath = modulePath;
		}

		public Kernel Kernel
		{
			get { return _kernel; }
		}

		public void Initialize()
		{
			// The libraries' shared instances, so their statics and the kernel hand out the same ones.
			_kernel.Bind<INetworkInfo>().ToConstant(RenvetecCommon.NetworkInfo);
			_kernel.Bind<IUpnpFactory>().ToConstant(RenvetecCommon.Factory);
			_kernel.Bind<ISmartControlPoint>().ToConstant(RenvetecCommon.ControlPoint);
			BindConstant(DeviceList.Instance);
			BindConstant(SmAttributes.Instance);
			// The cameras' SM attributes that actions, reports and checks read (the WPF Stream
			// Settings module registers most of them, where it runs); fetched with the rest.
			foreach (var name in new[] { "SYS_NvrAssoc", "SYS_PERM_Location", "SYS_PERM_Group", "CameraNumber" })
				SmAttributes.Instance.RegisterAttribute(name, "urn:schemas-dranetia-com:device:Camera:1");
			BindConstant(DeviceRegistration.Instance);
			foreach (var type in new[] { typeof(SSH), typeof(SmRegistrationInfo), typeof(NsmActionProvider), typeof(RecorderList), typeof(DeviceFilterFactory) })
				BindSingleton(type);
			_kernel.Bind(typeof(MainWindowBase), typeof(MainWindow)).AsSingleton();

			var assemblies = new List<Assembly> { typeof(UpdateAgent).Assembly, typeof(Bootstrapper).Assembly };
			assemblies.AddRange(LoadModules());
			var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition).ToList();
			// How devices are shown comes from a module's settings where one offers it.
			if (!types.Any(typeof(IRenvetecDeviceDisplayInfo).IsAssignableFrom))
				BindConstant(new RenvetecDeviceDisplayInfo());
			foreach (var type in types)
			{
				if (typeof(Envelop.Module).IsAssignableFrom(type))
					_kernel.Load((Envelop.Module)Activator.CreateInstance(type));
				else if (type.GetConstructors().Length > 0 && !type.IsNested)
					BindSingleton(type);
			}

			_kernel.Get<ISettings>().LoadSettings();
			// The SM registers this program as the device that the update agent hosts.
			DeviceRegistration.Instance.RemoteUI = _kernel.Get<IUpdateAgent>().UpdateDevice;
			foreach (var task in _kernel.GetAll<IUtilitiesStartupTask>())
				task.Initialize();
		}

		public IMainWindow GetUtilities()
		{
			var window = _kernel.Get<MainWindow>();
			window.Initialize(_kernel.GetAll<IDeviceAction>(), _kernel.GetAll<IDragDropAction>(), _kernel.GetAll<IUtilitiesModule>());
			return window;
		}

		public void Dispose()
		{
			_kernel.Get<IConfig>().Save();
			_kernel.Get<IUpdateAgent>().Dispose();
			DeviceList.Instance.Dispose();
		}

		/// <summary>
		/// Each module assembly whose types load; one that can't (a WPF module under Mono) is
		/// logged and skipped.
		/// </summary>
		private IEnumerable<Assembly> LoadModules()
		{
			if (!Directory.Exists(_modulePath))
				yield break;
			foreach (var file in Directory.GetFiles(_modulePath, "QuaviZa.*.dll").OrderBy(f => f))
			{
				Assembly assembly = null;
				try
				{
					assembly = Assembly.LoadFrom(file);
					assembly.GetTypes();
				}
				catch (Exception ex)
				{
					ErrorLog.WriteEntry("Skipping module " + Path.GetFileName(file) + ".", ex);
					assembly = null;
				}
				if (assembly != null)
					yield return assembly;
			}
		}

		/// <summary>
		/// A class is one shared instance, given for itself and for each interface of the
		/// program's own that it implements.
		/// </summary>
		private void BindSingleton(Type type)
		{
			foreach (var service in Services(type))
				_kernel.Bind(service, type).AsSingleton();
		}

		private void BindConstant(object instance)
		{
			foreach (var service in Services(instance.GetType()))
				_kernel.Bind(service, instance.GetType()).ToConstant(instance);
		}

		private static IEnumerable<Type> Services(Type type)
		{
			return new[] { type }.Concat(type.GetInterfaces().Where(i => i.Namespace == null || !i.Namespace.StartsWith("System")));
		}
	}
}
