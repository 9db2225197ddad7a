namespace SeldaVio.Renvetec
{
	/// <summary>
	/// Where the C# device-action scripts find named constants (the script runner imports each
	/// group under its own name); nothing in the program itself reads them.
	/// </summary>
	public static class Constants
	{
		public static class Attributes
		{
		}

		public static class DeviceTypes
		{
		}

		public static class ServiceTypes
		{
		}
	}
}
