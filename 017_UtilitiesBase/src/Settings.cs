/*
 * Holds the utility application's user settings and persists them to an XML file in the
 * application data folder. Most properties don't store their own values. They forward to the
 * injected control point, device cache, device list or cache, or to the HTTP and UPnP timeouts,
 * converting seconds to milliseconds where needed, so a value takes effect as soon as it is set.
 * The constructor applies defaults, LoadSettings then overwrites them from the file through the
 * same setters and range checks, and SaveSettings writes them back. Both file operations take the
 * same lock. Turning on the custom root password registers a root login with the SSH object.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Renvetec.Controls;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.UPnP;
using Renvetec;

namespace UtilitiesBase
{
  public class Settings : ISettings
  {
    /// <summary>
    /// Used by the constructor as the control point's initial search thread count, before any saved
    /// value is loaded.
    /// </summary>
    public const int DefaultSearchThreads = 15;

    public static readonly string SettingsPath = Path.Combine(Configuration.UtilitiesAppData, "Settings.xml");
    public readonly long Id = Ids.Next();
    /// <summary>
    /// Full type names of disabled modules, as produced by GetType().ToString(); persisted under
    /// DisabledModules/Module elements and exposed only through a read-only wrapper.
    /// </summary>
    private readonly ArrayList _disabledModules = new ArrayList();
    private readonly ISmartControlPoint _scp;
    /// <summary>
    /// Serializes LoadSettings and SaveSettings on this instance, so a load on this object never
    /// reads a file this object is still writing.
    /// </summary>
    private readonly object _fileLock = new object();
    private string _customRootPassword;
    private bool _searchOnStartup;
    private bool _smSearchOnStartup;
    private bool _useCustomRootPassword;
    private readonly IDeviceCache _deviceCache;
    private readonly ISystemManagerDeviceList _smEvents;
    private readonly SSH _ssh;

    public Settings(ISmartControlPoint smartControlPoint, IDeviceCache deviceCache, 
      ISystemManagerDeviceList smEvents, SSH ssh)
    {
      // Dependencies are assigned first because the property setters below forward to them;
      // setting UseDeviceCaching before _deviceCache is assigned would dereference null.
      _scp = smartControlPoint;
      _deviceCache = deviceCache;
      _smEvents = smEvents;
      _ssh = ssh;

      UseDeviceCaching = true;
      MergeDeviceSMAttributes = true;
      GetIsSynced = true;
      AutoApplyFilter = true;
      GetIsRegistered = true;
      GetVersion = true;
      ClearOnConnectionLoss = false;

      // Cache and Persister must exist before LoadSettings runs, since the DeviceCache and
      // PersistPath settings are written into them.
      Cache = new Cache();
      Packages = new Packages();

      Persister = new ControlPersister(
        Path.Combine(Configuration.UtilitiesAppData, "Layout.xml"),
        PersistLocation.File);

      DefaultFilterMethod = FilterMethod.Contains;
      _scp.SearchThreads = DefaultSearchThreads;
      _scp.LoadServiceInfo = false;
      // Array.IndexOf uses exact, case-sensitive equality, so only an argument spelled "/Testing"
      // turns this on.
      TestVersion = Array.IndexOf(Environment.GetCommandLineArgs(), "/Testing") != -1;

      // Under a debugger the control point's timeout becomes 2000 ms; a value in the settings file
      // still replaces it when LoadSettings runs afterwards.
      if(Debugger.IsAttached)
        SearchTimeout = 2;
    }

    public void LoadSettings()
    {
      XmlTextReader xmlReader = null;
      
      try
      {
        lock(_fileLock)
        {
          string file = SettingsPath;
          // With no file, the constructor defaults stay in place.
          if(!File.Exists(file))
            return;

          xmlReader = new XmlTextReader(File.OpenRead(file));
          // Stops the reader from fetching external DTDs or entities referenced by the file.
          xmlReader.XmlResolver = null;

          // A malformed document ends this loop with an XmlException that is swallowed, keeping
          // every value applied before the error.
          while(xmlReader.Read())
          {
            // Nodes are matched only by local name, so element order matters only where setters
            // interact. SearchOnStartup and SmSearchOnStartup clear each other, so if both are
            // True the one read later wins.
            switch(xmlReader.LocalName)
            {
              case "AutoApplyFilter":
                // Exact comparison with "True": any other text, including "true", yields false.
                // SaveSettings writes bool.ToString(), so saved values round-trip.
                AutoApplyFilter = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "SearchOnStartup":
                SearchOnStartup = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "SmSearchOnStartup":
                SmSearchOnStartup = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "SearchOfflineDevices":
                SearchOfflineDevices = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "DefaultFilterMethod":
                var methodValue = 0;
                // If parsing fails, the previous filter method is kept and no error is raised.
                if(Utilities.TryParse(xmlReader.ReadString(), typeof(FilterMethod), ref methodValue))
                  DefaultFilterMethod = (FilterMethod)methodValue;
                break;
              case "SearchTtl":
                // Numeric values go through the property setters, so a parse error or a rejected
                // range check throws; the general handler logs and rethrows it, and settings read
                // so far stay applied.
                SearchTtl = short.Parse(xmlReader.ReadString());
                break;
              case "SearchTimeout":
                SearchTimeout = int.Parse(xmlReader.ReadString());
                break;
              case "SearchThreads":
                SearchThreads = int.Parse(xmlReader.ReadString());
                break;
              case "PollInterval":
                PollInterval = int.Parse(xmlReader.ReadString());
                break;
              case "PollThreads":
                PollThreads = int.Parse(xmlReader.ReadString());
                break;
              case "HttpTimeout":
                HttpTimeout = int.Parse(xmlReader.ReadString());
                break;
              case "UpnpTimeout":
                UpnpTimeout = int.Parse(xmlReader.ReadString());
                break;
              case "DeviceCache":
                DeviceCache = int.Parse(xmlReader.ReadString());
                break;
              case "GetIsRegistered":
                GetIsRegistered = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "GetIsSynced":
                GetIsSynced = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "GetVersion":
                GetVersion = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "EnableBroadcastSearch":
                EnableBroadcastSearch = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "ClearOnConnectionLoss":
                ClearOnConnectionLoss = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "UseDeviceCaching":
                UseDeviceCaching = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "MergeDeviceSMAttributes":
                MergeDeviceSMAttributes = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "PersistLocation":
                break;
              case "PersistPath":
                Persister.PersistPath = xmlReader.ReadString();
                break;
              case "DisabledModules":
                Xml.ReadXml(xmlReader, _disabledModules, "DisabledModules", "Module");
                break;
              case "UseCustomRootPassword":
                UseCustomRootPassword = (xmlReader.ReadString() == bool.TrueString);
                break;
              case "CustomRootPassword":
                // Stored Base64 encoded. In a saved file UseCustomRootPassword comes before this
                // element, so the login update run by this setter is the one that sees both
                // values.
                CustomRootPassword = Base64.Decode(xmlReader.ReadString());
                break;
            }
          }
        }
      }
      catch(XmlException)
      {
      }
      catch(Exception ex)
      {
        ErrorLog.WriteEntry(ex);
        throw;
      }
      finally
      {
        // Closing the reader also closes the FileStream opened above.
        if(xmlReader != null)
          xmlReader.Close();
      }
    }

    public void SaveSettings()
    {
      XmlTextWriter xmlWriter = null;

      try
      {
        lock(_fileLock)
        {
          // Creates or truncates the file at SettingsPath before writing.
          xmlWriter = new XmlTextWriter(SettingsPath, Encoding.UTF8);
          xmlWriter.Formatting = Formatting.Indented;
          
          xmlWriter.WriteStartElement("Settings");
          xmlWriter.WriteElementString("AutoApplyFilter", AutoApplyFilter.ToString());
          xmlWriter.WriteElementString("SearchOnStartup", SearchOnStartup.ToString());
          xmlWriter.WriteElementString("SmSearchOnStartup", SmSearchOnStartup.ToString());
          xmlWriter.WriteElementString("SearchOfflineDevices", SearchOfflineDevices.ToString());
          // Written as the enum name, which LoadSettings turns back into a value via
          // Utilities.TryParse.
          xmlWriter.WriteElementString("DefaultFilterMethod", DefaultFilterMethod.ToString());
          xmlWriter.WriteElementString("SearchTtl", SearchTtl.ToString());
          // Timeouts and intervals are written in seconds, as the getters return them, matching
          // what the setters expect on load.
          xmlWriter.WriteElementString("SearchTimeout", SearchTimeout.ToString());
          xmlWriter.WriteElementString("SearchThreads", SearchThreads.ToString());
          xmlWriter.WriteElementString("PollInterval", PollInterval.ToString());
          xmlWriter.WriteElementString("PollThreads", PollThreads.ToString());
          xmlWriter.WriteElementString("HttpTimeout", HttpTimeout.ToString());
          xmlWriter.WriteElementString("UpnpTimeout", UpnpTimeout.ToString());
          xmlWriter.WriteElementString("DeviceCache", DeviceCache.ToString());
          xmlWriter.WriteElementString("GetIsRegistered", GetIsRegistered.ToString());
          xmlWriter.WriteElementString("GetIsSynced", GetIsSynced.ToString());
          xmlWriter.WriteElementString("GetVersion", GetVersion.ToString());
          xmlWriter.WriteElementString("EnableBroadcastSearch", EnableBroadcastSearch.ToString());
          xmlWriter.WriteElementString("ClearOnConnectionLoss", ClearOnConnectionLoss.ToString());
          xmlWriter.WriteElementString("UseDeviceCaching", UseDeviceCaching.ToString());
          xmlWriter.WriteElementString("MergeDeviceSMAttributes", MergeDeviceSMAttributes.ToString());
          xmlWriter.WriteElementString("PersistPath", Persister.PersistPath);
          xmlWriter.WriteElementString("UseCustomRootPassword", UseCustomRootPassword.ToString());
          // The password element is left out while the custom password is off; a null password is
          // encoded as an empty string.
          if(UseCustomRootPassword)
            xmlWriter.WriteElementString("CustomRootPassword", Base64.Encode(CustomRootPassword ?? ""));

          Xml.WriteXml(xmlWriter, _disabledModules, "DisabledModules", "Module");

          xmlWriter.WriteEndElement();
        }
      }
      catch(Exception ex)
      {
        ErrorLog.WriteEntry(ex);
        throw;
      }
      finally
      {
        // Close flushes buffered output and releases the file, even when writing threw.
        if(xmlWriter != null)
          xmlWriter.Close();
      }
    }

    public bool IsDisabled(IUtilitiesModule module)
    {
      ArgHelper.AssertNotNull(module, "module");
      // Modules are identified by their runtime type's full name, so every instance of the same
      // type shares one disabled state.
      return _disabledModules.Contains(module.GetType().ToString());
    }

    public void DisableModule(IUtilitiesModule module)
    {
      ArgHelper.AssertNotNull(module, "module");
      var name = module.GetType().ToString();
      // The name is checked first so the list holds each name once; EnableModule's Remove deletes
      // only the first match.
      if(!_disabledModules.Contains(name))
        _disabledModules.Add(name);
    }

    public void EnableModule(IUtilitiesModule module)
    {
      ArgHelper.AssertNotNull(module, "module");
      var name = module.GetType().ToString();
      // Remove does nothing if the name is absent.
      _disabledModules.Remove(name);
    }

    public ControlPersister Persister { get; private set; }

    public Cache Cache { get; private set; }

    public Packages Packages { get; private set; }

    public bool SearchOnStartup
    {
      get
      {
        return _searchOnStartup;
      }
      set
      { 
        // The two startup search modes exclude each other: turning this on clears
        // SmSearchOnStartup, while turning it off leaves the other flag as it is.
        if(value)
          _smSearchOnStartup = false;
        _searchOnStartup = value;
      }
    }

    public bool SmSearchOnStartup
    {
      get
      {
        return _smSearchOnStartup;
      }
      set
      { 
        if(value)
          _searchOnStartup = false;
        _smSearchOnStartup = value;
      }
    }

    public bool SearchOfflineDevices
    {
      get
      {
        // The value lives on the system manager device list, not in this class.
        return _smEvents.SearchOfflineDevices;
      }
      set
      {
        _smEvents.SearchOfflineDevices = value;
      }
    }

    public FilterMethod DefaultFilterMethod { get; set; }

    public short SearchTtl
    {
      get
      {
        return _scp.SearchTtl;
      }
      set
      {
        // The value is checked against the limits 0 and 33 before it reaches the control point.
        ArgHelper.AssertGreaterThan(value, "SearchTtl", (short)0);
        ArgHelper.AssertLessThan(value, "SearchTtl", (short)33);

        _scp.SearchTtl = value;
      }
    }

    public int SearchTimeout
    {
      get
      {
        // The control point keeps milliseconds; integer division truncates, e.g. 2500 ms reads
        // back as 2.
        return _scp.SearchTimeout / 1000;
      }
      set
      {
        ArgHelper.AssertGreaterThan(value, "SearchTimeout", 0);
        ArgHelper.AssertLessThan(value, "SearchTimeout", 301);

        // E.g. 30 seconds is stored as 30000 ms.
        _scp.SearchTimeout = value * 1000;
      }
    }

    public int SearchThreads
    {
      get
      {
        return _scp.SearchThreads;
      }
      set
      {
        ArgHelper.AssertGreaterThan(value, "SearchThreads", 0);
        ArgHelper.AssertLessThan(value, "SearchThreads", 31);

        _scp.SearchThreads = value;
      }
    }

    public int PollInterval
    {
      get
      {
        return _scp.PollInterval / 1000;
      }
      set
      {
        // The lower limit here is -1 rather than the 0 used by SearchTimeout.
        ArgHelper.AssertGreaterThan(value, "PollInterval", -1);
        ArgHelper.AssertLessThan(value, "PollInterval", 301);

        _scp.PollInterval = value * 1000;
      }
    }

    public int PollThreads
    {
      get
      {
        return _scp.PollThreads;
      }
      set
      {
        ArgHelper.AssertGreaterThan(value, "PollThreads", 0);
        ArgHelper.AssertLessThan(value, "PollThreads", 21);

        _scp.PollThreads = value;
      }
    }

    public int HttpTimeout
    {
      get
      {
        return Http.HttpRequestTimeout / 1000;
      }
      set
      {
        ArgHelper.AssertGreaterThan(value, "HttpTimeout", 0);

        // The value is set on Http rather than on the control point, so it is not tied to this
        // Settings instance.
        Http.HttpRequestTimeout = value * 1000;
      }
    }

    public int UpnpTimeout
    {
      get
      {
        return Renvetec.UPnP.Common.UpnpTimeout / 1000;
      }
      set
      {
        ArgHelper.AssertGreaterThan(value, "UPnPTimeout", 0);

        Renvetec.UPnP.Common.UpnpTimeout = value * 1000;
      }
    }

    public int DeviceCache
    {
      get
      {
        // Maps to the cache's maximum entry count; the setter checks the limits -1 and 1001.
        return Cache.MaxCacheCount;
      }
      set
      {
        ArgHelper.AssertGreaterThan(value, "DeviceCache", -1);
        ArgHelper.AssertLessThan(value, "DeviceCache", 1001);

        Cache.MaxCacheCount = value;
      }
    }

    public bool AutoApplyFilter { get; set; }

    public bool GetIsRegistered { get; set; }

    public bool GetIsSynced { get; set; }

    public bool GetVersion { get; set; }

    public bool EnableBroadcastSearch
    {
      get
      {
        return _scp.EnableBroadcastSearch;
      }
      set
      {
        _scp.EnableBroadcastSearch = value;
      }
    }

    public bool ClearOnConnectionLoss { get; set; }

    public bool TestVersion { get; private set; }

    public ArrayList DisabledModules
    {
      get
      {
        // Callers get a read-only view of the live list: later enable and disable calls show
        // through it, but the view can't change the list.
        return ArrayList.ReadOnly(_disabledModules);
      }
    }

    public bool UseCustomRootPassword
    {
      get { return _useCustomRootPassword; }
      set
      {
        _useCustomRootPassword = value;
        // Each change reruns the login update, so setting the flag and the password in either
        // order registers the login once both are present.
        UpdateSshLogin();
      }
    }

    public string CustomRootPassword
    {
      get { return _customRootPassword; }
      set
      {
        _customRootPassword = value;
        UpdateSshLogin();
      }
    }

    public bool UseDeviceCaching
    {
      get
      {
        return _deviceCache.Enabled;
      }
      set
      {
        _deviceCache.Enabled = value;
      }
    }

    public bool MergeDeviceSMAttributes { get; set; }

    private void UpdateSshLogin()
    {
      // Adds a root login carrying the custom password, and only when the flag is on and the
      // password is non-empty. It runs again on every change to either property.
      if(UseCustomRootPassword && !String.IsNullOrEmpty(CustomRootPassword))
        _ssh.AddLogins(new[] { new SshLogin("root", new[] { CustomRootPassword }) });
    }
  }
}
