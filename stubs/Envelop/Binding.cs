// A small stand-in for the Envelop IoC container library, written from its callers here
// (007's KernelModule and the program's bootstrapper): one service -> implementation entry.
using System;

namespace Envelop
{
	/// <summary>
	/// Binds a service type to an implementation (the service itself until To is called).
	/// </summary>
	public sealed class Binding
	{
		private readonly Kernel _kernel;

		internal Binding(Kernel kernel, Type service, Type implementation)
		{
			_kernel = kernel;
			Service = service;
			Implementation = implementation;
		}

		public Type Service { get; }

		public Type Implementation { get; private set; }

		public bool IsSingleton { get; private set; }

		public Binding To<TImplementation>()
		{
			return To(typeof(TImplementation));
		}

		public Binding To(Type implementation)
		{
			Kernel.CheckImplementation(Service, implementation);
			Implementation = implementation;
			return this;
		}

		/// <summary>
		/// Binds to an instance made elsewhere: it is the singleton of its type.
		/// </summary>
		public Binding ToConstant(object instance)
		{
			To(instance.GetType());
			_kernel.AddSingleton(instance);
			return AsSingleton();
		}

		/// <summary>
		/// One instance per implementation type, shared by every singleton binding to it.
		/// </summary>
		public Binding AsSingleton()
		{
			IsSingleton = true;
			return this;
		}
	}
}
