/*
 * Loads the user's scripts from the XML files in the scripts folder into a list kept in memory.
 * LoadScripts clears the list under its lock and passes each file's root element to Read, which
 * builds a Script with its variables and outputs. A file that fails to load or read with one of
 * the caught exception types is skipped. IsLoaded turns true after each pass that ends, even when
 * no file was loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Renvetec.Core;

namespace UtilitiesBase
{
	/// <summary>
	/// The user's scripts, one XML file each in PublicPath\Scripts:
	/// &lt;Script name="" deviceAction="false" makeDeviceOffline="false"&gt;
	///   &lt;Contents&gt;...&lt;/Contents&gt;
	///   &lt;Variable name="" prompt="" global="false" default="" usesEnumeration="false"&gt;
	///     &lt;Value key=""&gt;shown text&lt;/Value&gt;
	///   &lt;/Variable&gt;
	///   &lt;Output remotePath="" delete="false" /&gt;
	/// &lt;/Script&gt;
	/// </summary>
	internal class Scripts : IScripts
	{
		/// <summary>
		/// Being a static readonly initializer, the path is worked out once when the class is first
		/// used, so later changes to PublicPath are not seen.
		/// </summary>
		private static readonly string FolderPath = Path.Combine(SeldaVio.Configuration.PublicPath, "Scripts");

		private readonly List<Script> _scripts = new List<Script>();

		public bool IsLoaded { get; private set; }

		/// <summary>
		/// A file that cannot be read is logged and skipped, so the others still load. A missing
		/// folder means no scripts.
		/// </summary>
		public void LoadScripts()
		{
			lock (_scripts)
			{
				_scripts.Clear();

				if (Directory.Exists(FolderPath))
				{
					// Sorting makes the list order follow file names, whatever order the file
					// system returns them in: "b.xml" comes after "A.xml".
					foreach (var file in Directory.GetFiles(FolderPath, "*.xml").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
					{
						try
						{
							_scripts.Add(Read(XDocument.Load(file).Root));
						}
						catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException || ex is FormatException)
						{
							ErrorLog.WriteEntry("Unable to load script " + file, ex);
						}
					}
				}

				IsLoaded = true;
			}
		}

		private static Script Read(XElement root)
		{
			if (root == null || root.Name != "Script")
				throw new FormatException("The root element is not <Script>.");

			// Missing attributes fall back to the defaults shown; an attribute that is not a valid
			// xs:boolean, such as "yes", throws FormatException, which skips the whole file.
			var script = new Script
			             {
				             Name = (string)root.Attribute("name") ?? string.Empty,
				             Contents = (string)root.Element("Contents") ?? string.Empty,
				             IsDeviceAction = (bool?)root.Attribute("deviceAction") ?? false,
				             MakeDeviceOffline = (bool?)root.Attribute("makeDeviceOffline") ?? false
			             };

			foreach (var element in root.Elements("Variable"))
			{
				// Prompt and DefaultValue may stay null here; PromptOrDefault then supplies a
				// generated prompt.
				var variable = new ScriptVariable
				               {
					               Name = (string)element.Attribute("name"),
					               Prompt = (string)element.Attribute("prompt"),
					               Global = (bool?)element.Attribute("global") ?? false,
					               DefaultValue = (string)element.Attribute("default"),
					               UsesEnumeration = (bool?)element.Attribute("usesEnumeration") ?? false
				               };

				if (string.IsNullOrEmpty(variable.Name))
					throw new FormatException("A script variable has no name.");

				foreach (var value in element.Elements("Value"))
				{
					// A Value without a key uses its own text as the key, so <Value>On</Value>
					// maps "On" to "On".
					var key = (string)value.Attribute("key") ?? value.Value;
					// A repeated key keeps the text of the last Value instead of throwing.
					variable.Enumeration[key] = value.Value;
				}

				script.AddVariable(variable);
			}

			foreach (var element in root.Elements("Output"))
			{
				script.AddOutput(new ScriptOutput
				                 {
					                 RemotePath = (string)element.Attribute("remotePath"),
					                 Delete = (bool?)element.Attribute("delete") ?? false
				                 });
			}

			return script;
		}
	}
}
