namespace UtilitiesBase
{
	/// <summary>
	/// The user's saved scripts, read from disk on first use.
	/// </summary>
	public interface IScripts
	{
		bool IsLoaded { get; }

		void LoadScripts();
	}
}
