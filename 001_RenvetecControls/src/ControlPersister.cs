/*
 * Saves and restores window layout for registered controls through a flat table of string keys.
 * Each registered control carries a persist and a restore callback. PersistAll runs the persist
 * callbacks, which write values under keys built from the control's type-qualified path up to its
 * form. Save then writes the whole table to an XML file or a registry subkey chosen by
 * PersistLocation. RestoreAll loads the table once and runs the restore callbacks, which read the
 * values back and parse them. The built-in callbacks cover forms (bounds and window state), list
 * views (column widths and display order) and splitters (split position).
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Renvetec.Core;

// What it saves:
// ControlPersister will save Form, ListView and Splitter control persistence information.


namespace Renvetec.Controls
{
    public class ControlPersister
    {
	    /// <summary>
	    /// Per-control cache of the name prefix computed by GetControlName. It is filled on first
	    /// use and never cleared, so a later rename or move of the control keeps its first key.
	    /// </summary>
	    readonly Hashtable _controlLookups;
	    /// <summary>
	    /// PersistAll reads index 0 of each two-element array as the persist callback, and
	    /// RestoreAll reads index 1 as the restore callback; a null entry is skipped.
	    /// </summary>
	    readonly Hashtable _controls;
	    /// <summary>
	    /// The one store shared by both sides. Persist writes it, Load merges into it without
	    /// clearing, and Save writes out every entry, including ones loaded earlier for controls no
	    /// longer registered.
	    /// </summary>
	    readonly Hashtable _values;
        
        public PersistLocation PersistLocation { get; set; }
        /// <summary>
        /// Read according to PersistLocation: a file path as given, a path under the startup,
        /// roaming or common application data folder, or a registry subkey path.
        /// </summary>
        public string PersistPath { get; set; }

        /// <summary>
        /// The current user's registry is the default store.
        /// </summary>
        public ControlPersister(string persistPath) : this(persistPath, PersistLocation.UserRegistry)
        {
        }

        public ControlPersister(string persistPath, PersistLocation persistLoc)
        {
            PersistPath = persistPath;
            PersistLocation = persistLoc;

            // Key = String fullControlPath, value = String or null
            _values = new Hashtable();
            // Key = Control control, values = void PersistMethod(ControlPersister cp, Control)
            // and void RestoreMethod(ControlPersister cp, Control)
            _controls = new Hashtable();

            // Key = Control, value = string full control name
            _controlLookups = new Hashtable();
        }

	    /// <summary>
	    /// Save the control's properties to the persist file
	    /// </summary>
	    public void Save()
        {
            // Any location not listed falls through the default label to the current user
            // registry.
            switch (PersistLocation)
            {
                case PersistLocation.File:
                    SaveToFile(PersistPath);
                    break;

                case PersistLocation.ApplicationPath:
                    // Path.Combine returns PersistPath unchanged when it is already rooted, so
                    // here and in the two cases below an absolute path overrides the base folder.
                    SaveToFile(Path.Combine(Application.StartupPath, PersistPath));
                    break;

                case PersistLocation.ApplicationData:
                    SaveToFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PersistPath));
                    break;

                case PersistLocation.CommonApplicationData:
                    SaveToFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PersistPath));
                    break;

                case PersistLocation.LocalMachineRegistry:
                    SaveToRegistry(Microsoft.Win32.Registry.LocalMachine, PersistPath);
                    break;
                
                default:
                case PersistLocation.UserRegistry:
                    SaveToRegistry(Microsoft.Win32.Registry.CurrentUser, PersistPath);
                    break;
            }
	    }

        public void Load()
        {
            // Matches Save case for case, so a store written by Save is found again here as long
            // as PersistLocation and PersistPath are unchanged.
            switch (PersistLocation)
            {
                case PersistLocation.File:
                    LoadFromFile(PersistPath);
                    break;

                case PersistLocation.ApplicationPath:
                    LoadFromFile(Path.Combine(Application.StartupPath, PersistPath));
                    break;

                case PersistLocation.ApplicationData:
                    LoadFromFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PersistPath));
                    break;

                case PersistLocation.CommonApplicationData:
                    LoadFromFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PersistPath));
                    break;

                case PersistLocation.LocalMachineRegistry:
                    LoadFromRegistry(Microsoft.Win32.Registry.LocalMachine, PersistPath);
                    break;

                default:
                case PersistLocation.UserRegistry:
                    LoadFromRegistry(Microsoft.Win32.Registry.CurrentUser, PersistPath);
                    break;
            }

            // Set even when nothing was found, such as a missing file or subkey, so EnsureLoaded
            // won't try again; an explicit later Load still merges fresh values over the table.
            IsLoaded = true;
        }
        
        public void SaveToFile (string file)
        {
            XmlTextWriter writer = null;

            try
            {
                // Path.GetDirectoryName gives an empty string or null when the file name has no
                // directory part; no directory is created then.
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                
                // Opening the writer replaces any existing file. If writing later throws, the
                // finally block still closes the writer and the exception propagates, which may
                // leave the file partly written.
                writer = new XmlTextWriter (file, System.Text.Encoding.Default);
                writer.Formatting = Formatting.Indented;
                
                writer.WriteStartElement ("ControlPersistence");

                // Hashtable enumeration order is not defined, so the order of Property elements
                // may differ between saves; LoadFromFile does not depend on it. For example, key
                // Demo.MainForm.MainForm.State with value Maximized becomes one Property holding a
                // Name child and a Value child.
                foreach (string key in _values.Keys)
                {
                    writer.WriteStartElement ("Property");
                    writer.WriteElementString ("Name", key);
                    writer.WriteElementString ("Value", (string)_values[key]);
                    writer.WriteEndElement ();
                }

                writer.WriteEndElement ();
            }
            finally
            {
                if (writer != null)
                    writer.Close ();
            }
        }

        public void LoadFromFile (string file)
        {
            // A missing file is not an error, and the table is left as it is.
            if (!File.Exists(file))
                return;

            using (StreamReader reader = File.OpenText (file))
            {
                XmlTextReader myXMLReader = null;

                try
                {
                    myXMLReader = new XmlTextReader(reader);
                    // DTDs are skipped and no external resources are resolved while the file is
                    // read.
                    myXMLReader.DtdProcessing = DtdProcessing.Ignore;
                    myXMLReader.XmlResolver = null;

                    // Look for root "<ControlPersistence>" element
                    while (myXMLReader.Read ())
                        if ((myXMLReader.LocalName == "ControlPersistence"))
                            break;

                    // Scans until the node named ControlPersistence appears again, which is the
                    // closing tag, and passes over any node not named Property.
                    while (myXMLReader.Read ())
                    {
                        // Look for root "</ControlPersistence>" element, exit out of loop
                        if ((myXMLReader.LocalName == "ControlPersistence"))
                            break;
                        else if (myXMLReader.LocalName != "Property")
                            continue;
                        else
                        {
                            // Signify start of "<Property>"
                            string name = null;
                            string value = null;

                            // Reads inside one Property until a node named Property turns up,
                            // normally its end tag. ReadString returns the text of Name or Value
                            // and moves the reader past that content.
                            while (myXMLReader.Read ())
                            {
                                // Exit out of Property array loop upon encountering "</Property>"
                                switch (myXMLReader.LocalName)
                                {
                                    case "Name":
                                        name = myXMLReader.ReadString ();
                                        continue;

                                    case "Value":
                                        value = myXMLReader.ReadString ();
                                        continue;

                                    case "Property":
                                        goto EndSoWeGetOutOfTheDarnLoop;
                                }
                            }
                            EndSoWeGetOutOfTheDarnLoop: ;

                            // Only a pair with both Name and Value is kept. A repeated name
                            // overwrites the earlier value, and so does a key already in the
                            // table.
                            if (name != null && value != null)
                                _values[name] = value;
                        }
                    }
                }
                catch (XmlException ex)
                {
                    // Malformed XML is logged and not rethrown, and pairs read before the error
                    // stay in the table.
                    Renvetec.Core.ErrorLog.WriteEntry(ex);
                }
                finally
                {
                    if (myXMLReader != null)
                        myXMLReader.Close ();
                }
            }
	    }

        public void SaveToRegistry(Microsoft.Win32.RegistryKey root, string path)
        {
            // CreateSubKey opens the subkey or creates it. Existing values whose names are not in
            // the table are left untouched.
            using (Microsoft.Win32.RegistryKey skey = root.CreateSubKey(path))
            {
            	if (skey != null) {
            		foreach (string key in _values.Keys)
            			skey.SetValue(key, _values[key]);
            	}
            }
        }
        
        public void LoadFromRegistry(Microsoft.Win32.RegistryKey root, string path)
        {
            // The subkey is opened read-only, and a missing subkey leaves the table unchanged.
            using (Microsoft.Win32.RegistryKey skey = root.OpenSubKey(path, false))
            {
            	if (skey == null)
            		return;

           		foreach (string name in skey.GetValueNames()) {
        	    	// Each value under the subkey is copied as returned, whatever its registry
        	    	// type, with its value name as the key.
        	    	object val = skey.GetValue(name, null);
    			
                    if (val != null)
    					_values[name] = val;
     			}
            }
        }
        
        /// <summary>
        /// A convenience method to save and persist before closing.
        /// </summary>
        public void PersistAndSave()
        {
            // The order matters, because the callbacks must fill the table before Save writes it
            // out.
            PersistAll();
            Save();
        }
	    
	    /// <summary>
        /// Persist all of the controls added to this object.
        /// </summary>
	    public void PersistAll()
	    {
	        // Each persist callback overwrites only the keys it writes this time; other keys keep
	        // their old values.
	        foreach (Control c in _controls.Keys)
	        {
	            object[] delegates = (object[])_controls[c];
	            PersistMethod meth = (PersistMethod) delegates[0];
	            if (meth != null)
	                meth(this, c);
	        }
	    }

        /// <summary>
        /// Restore all of the controls added to this object.
        /// </summary>
        public void RestoreAll()
        {
            // Loads the store only on the first call, so values persisted in memory after that are
            // not replaced by a reload.
            EnsureLoaded();

            // The keys are copied first so a restore callback may add or remove registrations;
            // changing a Hashtable while enumerating it would make the enumeration throw.
            System.Collections.Generic.List<Control> controls = _controls.Keys.Cast<Control>().ToList();
            
            foreach (Control control in controls)
            {
                object[] delegates = (object[]) _controls[control];
                RestoreMethod meth = (RestoreMethod) delegates[1];
                if (meth != null)
                    meth(this, control);
            }
        }
        
        public delegate void PersistMethod (ControlPersister cp, Control ctrl);
        public delegate void RestoreMethod (ControlPersister cp, Control ctrl);

        /// <summary>
        /// Add a control to receive persisitence.
        /// </summary>
        /// <param name="ctrl">The control to persist</param>
        /// <param name="persist">The method to call when PersistAll() is called.</param>
        /// <param name="restore">The method to call when RestoreAll() is called.</param>
        public void AddControlToPersist (Control ctrl, PersistMethod persist, RestoreMethod restore)
        {
            // The indexer replaces any earlier registration of the same control instead of adding
            // a second one.
            _controls[ctrl] = new object[]{persist, restore};
        }
        
	    /// <summary>
	    /// Add a form to receive persisitence.
	    /// </summary>
	    /// <param name="ctrl">The control to persist</param>
        public void AddControlToPersist (Form ctrl)
        {
            AddControlToPersist(ctrl, PersistForm, RestoreForm);
        }

	    /// <summary>
	    /// Add a Splitter to receive persisitence.
	    /// </summary>
	    /// <param name="ctrl">The control to persist</param>
        public void AddControlToPersist (Splitter ctrl)
        {
            AddControlToPersist(ctrl, PersistSplitter, RestoreSplitter);
        }
        
	    /// <summary>
	    /// Add a ListView to receive persisitence.
	    /// </summary>
	    /// <param name="ctrl">The control to persist</param>
        public void AddControlToPersist (ListView ctrl)
        {
            AddControlToPersist(ctrl, PersistListView, RestoreListView);
        }

        /// <summary>
        /// Stop persisting a control.
        /// </summary>
        /// <param name="ctrl">The control to remove</param>
        public void RemoveControlToPersist (Control ctrl)
        {
            // Values already persisted for the control stay in the table and are still saved.
            _controls.Remove(ctrl);
        }

        private static void PersistForm (ControlPersister cp, Control ctrl)
        {
            Form theForm = (Form) ctrl;
        
            // Location and size are stored only for a normal window. A maximized or minimized form
            // keeps whatever bounds the table already holds, normally those of its last normal
            // state loaded earlier.
            if (theForm.WindowState == FormWindowState.Normal)
            {
                cp.Persist( ctrl, "LocationX", theForm.Left.ToString() );
                cp.Persist( ctrl, "LocationY", theForm.Top.ToString() );
            }

            if (theForm.WindowState == FormWindowState.Normal)
            {
                cp.Persist( ctrl, "SizeWidth", theForm.Width.ToString() );
                cp.Persist( ctrl, "SizeHeight", theForm.Height.ToString() );
            }

            // A minimized form is stored as Normal so a restore does not bring it back minimized;
            // other states are stored by their enum name.
            if (theForm.WindowState != FormWindowState.Minimized)
                cp.Persist (ctrl, "State", theForm.WindowState.ToString());
            else
                cp.Persist (ctrl, "State", FormWindowState.Normal.ToString());
        }

        private static void PersistListView (ControlPersister cp, Control ctrl)
        {
            ListView tlv = (ListView) ctrl;

            // Iterate through ColumnOrder and ColumnSize
            for (int i=0; i < tlv.Columns.Count; i++)
            {
                // Keys are indexed by position in Columns, for example ColumnSize0 and
                // ColumnOrder0 for the first column. The order value is the column's display
                // position.
                cp.Persist( ctrl, "ColumnSize" + i.ToString(), tlv.Columns[i].Width.ToString() );
                // Under Mono, GetColumnOrder returns -1, and that is what gets stored.
                cp.Persist( ctrl, "ColumnOrder" + i.ToString(), Win32.GetColumnOrder (tlv.Columns[i]).ToString());
            }
        }

        private static void PersistSplitter (ControlPersister cp, Control ctrl)
        {
            Splitter s = (Splitter) ctrl;

            cp.Persist(ctrl, "SplitPosition", s.SplitPosition.ToString());
        }
        
        private static void RestoreForm (ControlPersister cp, Control ctrl)
        {
            Form theForm = (Form) ctrl;

            // Set Location of form within desktop
            string xLoc = cp.GetPersistedValue( ctrl,  "LocationX" );
            string yLoc = cp.GetPersistedValue( ctrl,  "LocationY" );
            
            int locX = 0;
            int locY = 0;

            // The location is applied only when both coordinates parse.
            if (Utilities.TryParse(xLoc, ref locX)
                && Utilities.TryParse(yLoc, ref locY))
            {
                // The current location is kept so it can be put back if the stored top-left corner
                // falls outside the working area of the form's screen; only that corner is
                // checked.
                Point curPt = theForm.Location;
                theForm.Location = new Point (locX, locY);
				
				// Check area is within a working area
                if (!Screen.FromControl (theForm).WorkingArea.Contains (theForm.Location))
                	theForm.Location = curPt;
            }


            // Set Size of form
            string _width  = cp.GetPersistedValue( ctrl,  "SizeWidth"  );
            string _height = cp.GetPersistedValue( ctrl,  "SizeHeight"  );

            int width = 0;
            int height = 0;

            if(Utilities.TryParse(_width, ref width) && Utilities.TryParse (_height, ref height))
            {
                // Size is applied first and then clamped to the full screen bounds. For example, a
                // stored height of 1200 on a screen 1080 pixels tall becomes 1080 and Top becomes
                // 0; width is handled the same way with Left.
                theForm.Size = new Size (width, height);

                Screen screen = Screen.FromControl(theForm);
 
                // Check that the resolution wasn't smaller then last session
                if(theForm.Height > screen.Bounds.Size.Height)
                {
                    theForm.Height = screen.Bounds.Size.Height;
                    theForm.Top = 0;
                }
                if(theForm.Width > screen.Bounds.Size.Width)
                {
                    theForm.Width = screen.Bounds.Size.Width;
                    theForm.Left = 0;
                }
            }

            string state = cp.GetPersistedValue (ctrl, "State");

            int winState = 0;
            // State holds an enum name such as Maximized. It is applied after the bounds, so those
            // bounds are what the form returns to when restored from maximized.
            if (Utilities.TryParse(state, typeof(FormWindowState), ref winState))
                theForm.WindowState = (FormWindowState) winState;
        }
        
        private static void RestoreListView(ControlPersister cp, Control ctrl)
        {
            ListView tlv = (ListView) ctrl;

            // Restore the ColumnOrder and ColumnSize
            for (int i=0; i < tlv.Columns.Count; i++)
            {
                // For each column the order is restored before the width, and only values that
                // parse are applied. Stored keys for columns beyond the current count are never
                // read.
                string column = cp.GetPersistedValue(ctrl, "ColumnOrder" + i.ToString());
                
                int col = 0;
                if (Utilities.TryParse(column, ref col))
                    Win32.SetColumnOrder (tlv.Columns[i], col);
                
                column = cp.GetPersistedValue(ctrl, "ColumnSize" + i.ToString());

                int siz = 0;
                if (Utilities.TryParse(column, ref siz))
                    tlv.Columns[i].Width = (int)siz;
            }
        }
        
        private static void RestoreSplitter (ControlPersister cp, Control ctrl)
        {
            Splitter s = (Splitter) ctrl;
            
            string pos = cp.GetPersistedValue(ctrl, "SplitPosition");
            
            int position = 0;
            // The split position is applied only when the stored text parses as an integer.
            if (Utilities.TryParse(pos, ref position))
                s.SplitPosition = position;
        }
        
        #region Control Property Persisters/Restorers

        /// <summary>
	    /// Associate a value with a control
	    /// </summary>
	    /// <param name="ctrl">The associated control</param>
	    /// <param name="key">The key to use when storing the value</param>
	    /// <param name="value">The value to store</param>
	    public void Persist (Control ctrl, string key, string value)
	    {
            // For example, SizeWidth on a form named MainForm of type Demo.MainForm gives the key
            // Demo.MainForm.MainForm.SizeWidth.
            string fullKey = GetPropertyKey(ctrl, key);

	        if (!string.IsNullOrEmpty(fullKey))
                _values[fullKey] = value;
        }

        /// <summary>
        /// Get the value associated with a control
        /// </summary>
        public string GetPersistedValue(Control ctrl, string key)
        {
            string fullKey = GetPropertyKey(ctrl, key);

            // The Hashtable indexer returns null for a key that is not in the table.
            return (string) _values[fullKey];
        }

        protected void EnsureLoaded()
        {
            // Loads at most once through this path, because Load itself sets IsLoaded.
            if (!IsLoaded)
                Load();
        }

	    protected string GetPropertyKey(Control ctrl, string key)
	    {
            return GetControlName(ctrl) + "." + key;
        }

	    protected string GetControlName(Control ctrl)
	    {
            // A control's name is computed once and then served from the cache.
            string name = (string) _controlLookups[ctrl];
            if (name != null)
                return name;

            name = string.Empty;

            Control curCtrl = ctrl;
            // Walks up the parent chain, prepending a dot and the Name at each step, and stops at
            // the first Form, which may be an inner form. For ListView lvFiles in panel1 on form
            // MainForm, this gives .MainForm.panel1.lvFiles.
            for (; curCtrl != null; curCtrl = curCtrl.Parent)
            {
                name = "." + curCtrl.Name + name;
                if (curCtrl is Form)
                    break;
            }

            // No Form was found up the chain, as for a control not yet placed on a form. The empty
            // result is not cached, so a call after the control is attached computes the real
            // name.
            if (curCtrl == null)
                return string.Empty;

            // Use basic type of form, if it's not the topmost
            name = curCtrl.GetType().FullName + name;

            _controlLookups[ctrl] = name;

            return name;
	    }
        
        #region Win32

        /// <summary>
        /// Reads and sets column display order by sending list view column messages straight to the
        /// native control.
        /// </summary>
        protected class Win32
        {
        	/// <summary>
        	/// Field order and types follow the native list view column structure, which
        	/// SendMessage passes by reference; only mask and iOrder are used.
        	/// </summary>
        	[StructLayout(LayoutKind.Sequential)]
        	struct LV_COLUMN
        	{
        		public uint mask;
        		public readonly int fmt;
        		public readonly int cx;
        		public readonly string pszText;
        		public readonly int cchTextMax;
        		public readonly int iSubItem;
        		public readonly int iImage;
        		public int iOrder;  // This is what we want to get/set
        	}
        	const int LVM_FIRST = 0x1000;
        	const int LVM_GETCOLUMN = LVM_FIRST + 95;
        	const int LVM_SETCOLUMN = LVM_FIRST + 96;

        	/// <summary>
        	/// Tells the list view that only the order field of the structure is read or written.
        	/// </summary>
        	const uint LVCF_ORDER = 0x0020;
        	[DllImport("user32.dll")]
        	static extern bool SendMessage (IntPtr hWnd, int msg, int wParam, ref LV_COLUMN lParam);
        	
        	public static int GetColumnOrder (ColumnHeader ch)
        	{
                // Under Mono this returns -1 without touching the native control.
                if (Utilities.IsMono)
                    return -1;

                LV_COLUMN lvc = new LV_COLUMN();
        		lvc.mask = LVCF_ORDER;
        		// Reading Handle creates the list view's window if it does not exist yet. wParam
        		// is the column's index in Columns, and the answer is written into lvc.iOrder.
        		SendMessage (ch.ListView.Handle, LVM_GETCOLUMN, ch.Index, ref lvc);

        		return lvc.iOrder;
        	}
        	
        	public static void SetColumnOrder (ColumnHeader ch, int order)
        	{
        		// Does nothing under Mono, so stored orders are not applied there.
        		if (Utilities.IsMono)
        		    return;
  
        		LV_COLUMN lvc = new LV_COLUMN();
        		lvc.mask = LVCF_ORDER;
        		lvc.iOrder = order;
        		// Only the order changes, because the mask names no other field.
        		SendMessage (ch.ListView.Handle, LVM_SETCOLUMN, ch.Index, ref lvc);
        	}
        }
        
        #endregion
        
        #endregion

        /// <summary>
        /// Whether the settings have been loaded
        /// </summary>
        public bool IsLoaded { get; private set; }
    }
}
