namespace SeldaVio.Renvetec.Nsm
{
	/// <summary>	
	/// Represents a collection of NsmFileResult(s) that are returned from an NSM Query.
	/// </summary>
	public class NsmFileResults : RestCollection<NsmFileResults, NsmFileResult>
	{
		/// <summary>
		/// Collection element "contents" holds one "content" element per NsmFileResult.
		/// </summary>
		public NsmFileResults()
			: base("contents", "content")
		{ }
	}
}
