/*
 * Loads and saves a catalog of modules, which holds top-level string settings, a list of Module
 * entries and a list of supported model names. Reading walks the moduleCatalog element once. The
 * modules element goes to ReadModules, which hands each module element to Module.ReadModule, and
 * every other child element goes into the settings table. Writing emits the settings and then the
 * modules; the model list is not written. Clone copies each module through Module.Clone and copies
 * the settings entry by entry.
 */
using Renvetec.Core;
using static Renvetec.Core.Xml;
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace SeldaVio.Renvetec
{
    public class ModuleCatalog : ICloneable
    {
        readonly ArrayList _modules = new ArrayList();
        readonly Hashtable _properties = new Hashtable();
        /// <summary>
        /// Filled from the supportedModels element and topped up with ModelName at the end of each
        /// read.
        /// </summary>
        public readonly ArrayList _supportedModels = new ArrayList();
        #region Core
        public void ReadModuleCatalog(string xml)
        {
            using (XmlStringReader xmlReader = new XmlStringReader(xml))
            {
                ReadModuleCatalog(xmlReader);
            }
        }
        public void ReadModuleCatalog(System.Xml.XmlTextReader reader)
        {
            // If no moduleCatalog element is found, nothing is read and the catalog keeps its
            // current state.
            if (reader.ReadToElement("moduleCatalog")) ReadModuleCatalogInternal(reader);
        }
        private void ReadModuleCatalogInternal(XmlTextReader reader)
        {
            while (reader.Read())
            {
                // Stops on the next node named moduleCatalog, normally its end tag.
                if (reader.LocalName == "moduleCatalog") break;
                switch (reader.LocalName)
                {
                    case "":
                        continue;
                    // Modules are appended, not replaced, so reading two catalogs into one
                    // instance keeps the modules of both.
                    case "modules":
                        ReadModules(reader);
                        continue;
                    case "supportedModels":
                        // Unlike the modules, the model list is cleared before each
                        // supportedModels element is read.
                        _supportedModels.Clear();
                        ReadXml(reader, _supportedModels, "supportedModels", "modelName");
                        continue;
                    default:
                        SetPropertyValue(reader.LocalName, reader.ReadString());
                        break;
                }
            }
            // Makes sure the catalog's own model counts as supported. For example, modelName X
            // with a list of Y gives Y, X, and a list that already holds X is left as it is.
            if (!String.IsNullOrEmpty(ModelName) && !_supportedModels.Contains(ModelName)) _supportedModels.Add(ModelName);
        }
        private void ReadModules(XmlTextReader reader)
        {

            while (reader.Read())
            {
                switch (reader.LocalName)
                {
                    // Module.ReadModule returns on the module end tag, so the next Read here moves
                    // on to the following node; nodes with other names are passed over.
                    case "module":
                        Module m = new Module();
                        m.ReadModule(reader);
                        _modules.Add(m);
                        break;
                    case "modules":
                        return;
                }
            }
        }
        public void WriteModuleCatalog(string path)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                XmlTextWriter xmlWriter = null;
                try
                {
                    xmlWriter = new XmlTextWriter(writer);
                    xmlWriter.Formatting = Formatting.Indented;
                    WriteModuleCatalog(xmlWriter);
                }
                finally
                {
                    // Closing the XmlTextWriter in finally flushes pending output even when
                    // writing throws.
                    if (xmlWriter != null) xmlWriter.Close();
                }
            }
        }
        public void WriteModuleCatalog(XmlTextWriter writer)
        {
            writer.WriteStartElement("moduleCatalog");
            foreach (string key in _properties.Keys)
            {
                writer.WriteElementString(key, (string)_properties[key]);
            }
            // Modules go after all the settings, inside one modules wrapper that is written even
            // when the list is empty.
            writer.WriteStartElement("modules");
            foreach (Module m in Modules) m.WriteModule(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        public bool HasProperty(string prop)
        {
            return _properties.ContainsKey(prop);
        }
        public void SetPropertyValue(string prop, string value)
        {
            if (String.IsNullOrEmpty(value)) _properties.Remove(prop);
            else _properties[prop] = value;
        }
        public string GetPropertyValue(string prop)
        {
            string val = (string)_properties[prop];
            if (String.IsNullOrEmpty(val)) return String.Empty;
            else return val;
        }
        #endregion
        #region Properties
        public Module[] Modules { get { return (Module[])this._modules.ToArray(typeof(Module)); } }
        public int ModuleCount { get { return this._modules.Count; } }
        public string[] SupportedModels { get { return (string[])_supportedModels.ToArray(typeof(string)); } }
        public int SupportedModelCount { get { return _supportedModels.Count; } }
        /// <summary>
        /// Falls back to ModelName unless packageName is set. Blank values are removed on set, so
        /// HasProperty returning true means the name is not empty.
        /// </summary>
        public string PackageName { get { if (HasProperty("packageName")) return GetPropertyValue("packageName"); else return ModelName; } set { SetPropertyValue("packageName", value); } }
        public string ModelName { get { return GetPropertyValue("modelName"); } set { SetPropertyValue("modelName", value); } }
        public string FailInterval { get { return GetPropertyValue("failInterval"); } set { SetPropertyValue("failInterval", value); } }
        public string Platform { get { return GetPropertyValue("platform"); } set { SetPropertyValue("platform", value); } }
        public string ForceUpdate { get { return GetPropertyValue("forceUpdate"); } set { SetPropertyValue("forceUpdate", value); } }
        public string OS { get { return GetPropertyValue("os"); } set { SetPropertyValue("os", value); } }
        public string PackageVersion { get { return GetPropertyValue("packageVersion"); } set { SetPropertyValue("packageVersion", value); } }
        public string PackageCompileNumber { get { return GetPropertyValue("packageCompileNumber"); } set { SetPropertyValue("packageCompileNumber", value); } }
        public string ResultUrl { get { return GetPropertyValue("resultURL"); } set { SetPropertyValue("resultURL", value); } }
        #endregion
        #region ICloneable Members
        public object Clone()
        {
            ModuleCatalog mc = new ModuleCatalog();
            // The supported-model list is not copied, so a clone starts with an empty one.
            foreach (Module m in _modules) mc._modules.Add(m.Clone());
            foreach (DictionaryEntry de in _properties)
                mc._properties[de.Key] = de.Value;
            return mc;
        }
        #endregion
    }
}
