using SeldaVio;

namespace UtilitiesBase
{
	/// <summary>
	/// The program's licence, null when there is none (or it does not check out).
	/// </summary>
	public interface ILicensing
	{
		bool IsLicensed { get; }
		License License { get; }
	}
}
