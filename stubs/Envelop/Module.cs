// A small stand-in for the Envelop IoC container library, written from its callers here
// (007's KernelModule and the program's bootstrapper): a module adds its bindings to the Kernel.
using System;

namespace Envelop
{
	/// <summary>
	/// A set of bindings. Kernel.Load attaches the kernel and calls Load once.
	/// </summary>
	public abstract class Module
	{
		private Kernel _kernel;

		protected abstract void Load();

		protected Binding Bind<T>()
		{
			if (_kernel == null)
				throw new InvalidOperationException("Bind is only valid while the module is loaded by a Kernel.");
			return _kernel.Bind<T>();
		}

		internal void LoadInto(Kernel kernel)
		{
			_kernel = kernel;
			try
			{
				Load();
			}
			finally
			{
				_kernel = null;
			}
		}
	}
}
