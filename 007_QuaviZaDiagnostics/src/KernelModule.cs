/*
 * Binds ISshManager to SshManager, requested as a singleton.
 */
using QuaviZa.Diagnostics.Services;
using Envelop;

namespace QuaviZa.Diagnostics
{
	public class KernelModule : Module
	{
		protected override void Load()
		{
			Bind<ISshManager>().To<SshManager>().AsSingleton();
		}
	}
}
