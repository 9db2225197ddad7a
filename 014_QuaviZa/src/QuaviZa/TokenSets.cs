/*
 * Loads an embedded English token-set XML resource once at construction. It maps a token ID to a
 * display name, taken from the text attribute of the first Name element under the tokenSet whose
 * ID matches. If the element is missing or the text is empty, the token itself is returned.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using System.Linq;

namespace QuaviZa
{
	internal class TokenSets
	{
		private readonly XmlDocument _doc;
		/// <summary>
		/// Initializes a new instance of the <see cref="TokenSets"/> class.
		/// </summary>
		public TokenSets()
		{
			var asm = Assembly.GetExecutingAssembly();
			using (Stream stream = asm.GetManifestResourceStream("QuaviZa.SystemReport.TokenSets_en.xml"))
			{
				_doc = new XmlDocument();
				_doc.XmlResolver = null;
				_doc.Load(stream);
			}
		}

		public string GetName(string token)
		{
			var tokenSetElem = _doc.SelectSingleNode(string.Format("//tokenSet[@ID='{0}']", token));
			var tokenSet = tokenSetElem as XmlElement;
			if (tokenSet == null) return token;

			var nameElem = tokenSet.GetElementsByTagName("Name").OfType<XmlElement>().FirstOrDefault();
			if (nameElem == null) return token;
			var tokenName = nameElem.GetAttribute("text");
			return string.IsNullOrEmpty(tokenName) ? token : tokenName;
		}
	}
}
