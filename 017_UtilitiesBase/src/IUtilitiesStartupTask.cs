/*
 * Contract for a task with a single Initialize method that takes no arguments.
 */
namespace UtilitiesBase
{
	public interface IUtilitiesStartupTask
	{
		void Initialize();
	}
}
