/*
 * Base for actions shown as menu items that run against the devices selected in the main window.
 * PerformAction runs ShouldPerformAction, which checks selection, validity and the confirmation
 * prompts, and only then calls RealPerformAction, which subclasses override to do the work.
 * Actions can be nested: a parent keeps sub-actions in a keyed list, builds them into its menu
 * item recursively and supplies its MainWindow to them. A child may restrict which parent type it
 * accepts through ParentActionType.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Renvetec.Core;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public abstract class DeviceAction : IDeviceAction
    {
        #region Fields

        /// <summary>
        /// Shared with subclasses, which pass its methods to MainWindow.StartUpdate as the
        /// per-device work.
        /// </summary>
        protected readonly IUpdateAgent UpdateAgent;
        private MainWindowBase _mainWindow;
        private IDeviceAction _parentAction;
        /// <summary>
        /// Created on the first AddSubAction; a null list means no sub-actions.
        /// </summary>
        private SortedList _subActions;

        #endregion

        #region Public Properties

        public abstract string Name { get; }

        #endregion

        #region Constructors

        public DeviceAction(IUpdateAgent updateAgent)
        {
            UpdateAgent = updateAgent;
        }

        #endregion

        #region Protected Methods

        protected virtual void OnMenuItemClick(object sender, EventArgs e)
        {
            PerformAction(MainWindow.SelectedDevices);
        }

        #endregion

        #region Public Methods

        public virtual void PerformAction(DevicePair[] devices)
        {
            if (!ShouldPerformAction(devices))
                return;
            RealPerformAction(devices);
        }

        /// <summary>
        /// Passes when RequiresDevices is false, even for a null array; otherwise at least one pair
        /// must pass the single-pair overload, so an empty array fails.
        /// </summary>
        public virtual bool CanPerform(DevicePair[] devices)
        {
            if (!RequiresDevices)
                return true;

            foreach (var device in devices)
            {
                if (CanPerform(device))
                    return true;
            }
            return false;
        }

        public virtual bool CanPerform(DevicePair device)
        {
            return true;
        }

        /// <summary>
        /// MainWindow must be reachable, directly or through a parent, before this is called. A
        /// single ampersand would be read as a mnemonic marker, so "A &amp; B" becomes "A
        /// &amp;&amp; B" and shows as written. Sub-menus are sorted by Order; the sort is stable,
        /// so actions with equal Order keep the list's key order.
        /// </summary>
        public virtual DeviceActionMenuItem GetMenuItem()
        {
            ArgHelper.AssertNotNull(MainWindow, "MainWindow");
            DeviceActionMenuItem menu = new DeviceActionMenuItem(this);
            menu.Text = Name.Replace("&", "&&");
            menu.Click += OnMenuItemClick;

            foreach (var subAction in SubActions.OrderBy(action => action.Order))
                menu.MenuItems.Add(subAction.GetMenuItem());

            return menu;
        }

        /// <summary>
        /// A second action with the same key is ignored and the first one stays; the ParentAction
        /// setter may throw when this parent's type is not the child's ParentActionType.
        /// </summary>
        public virtual void AddSubAction(IDeviceAction action)
        {
            if (_subActions == null)
                _subActions = new SortedList();

            if (!_subActions.Contains(GetSubActionKey(action)))
            {
                _subActions[GetSubActionKey(action)] = action;
                action.ParentAction = this;
            }
        }

        /// <summary>
        /// Removing an action that was never added does nothing; the child's parent is cleared only
        /// if it still points here.
        /// </summary>
        public virtual void RemoveSubAction(IDeviceAction action)
        {
            if (_subActions == null)
                return;

            _subActions.Remove(GetSubActionKey(action));
            if (action.ParentAction == this)
                action.ParentAction = null;
        }

        /// <summary>
        /// The key joins the display name and the full type name, for example "Delete from SM" plus
        /// "UtilitiesBase.DeviceActions.DeleteFromSmAction".
        /// </summary>
        private string GetSubActionKey(IDeviceAction action)
        {
            return action.Name + action.GetType().FullName;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Builds a new array on each read, in the list's sorted key order.
        /// </summary>
        public IDeviceAction[] SubActions
        {
            get
            {
                if (_subActions == null)
                    return new IDeviceAction[0];
                return (IDeviceAction[])Utilities.ToArray(_subActions.Values, typeof(IDeviceAction));
            }
        }

        public int SubActionCount
        {
            get
            {
                if (_subActions == null)
                    return 0;
                return _subActions.Count;
            }
        }

        public IDeviceAction ParentAction
        {
            get { return _parentAction; }
            set
            {
                if (value != null && ParentActionType != null)
                {
                    // Throws when a parent type is required and the given parent is not of that
                    // type.
                    if (!ParentActionType.IsInstanceOfType(value))
                        throw new ArgumentException("ParentAction");
                }
                // Stored for any parent when ParentActionType is null, and cleared by null.
                _parentAction = value;
            }
        }

        public virtual int Order
        {
            get { return 0; }
        }

        public virtual Type ParentActionType
        {
            get { return null; }
        }

        /// <summary>
        /// Goes up the parent chain, so a window set on an action that has a parent is not used
        /// while the parent is attached.
        /// </summary>
        public virtual MainWindowBase MainWindow
        {
            get
            {
                if (ParentAction != null)
                    return ParentAction.MainWindow;
                return _mainWindow;
            }
            set
            {
                _mainWindow = value;
            }
        }

        public virtual bool RequiresConfirmationForLots
        {
            get { return false; }
        }

        public virtual bool RequiresConfirmation
        {
            get { return false; }
        }

        public virtual bool RequiresDevices
        {
            get { return true; }
        }

        /// <summary>
        /// The extra prompt appears only above this count: with 10 devices there is no prompt, with
        /// 11 there is.
        /// </summary>
        public virtual int LotsOfDevices
        {
            get { return 10; }
        }

        public virtual bool InternalOnly
        {
            get { return false; }
        }

        public virtual bool RequiresAdmin
        {
            get { return false; }
        }

        public virtual bool RequiresRenvetec
        {
            get { return false; }
        }
        
        #endregion

        #region Protected Methods

        protected virtual void ShowNoDevicesMessage()
        {
            MessageBox.Show("You have not selected any devices. Please select a device.", "No devices selected", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        protected virtual void ShowNoValidDevicesMessage()
        {
            MessageBox.Show("None of the devices selected are valid to perform this action.", "No valid devices selected", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        protected virtual bool ConfirmLotsOfDevices()
        {
            return MessageBox.Show("You have selected a lot of devices. Are you REALLY sure you want to continue?", "Are you REALLY sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        protected virtual bool ConfirmAction()
        {
            return MessageBox.Show("Are you sure you want to perform this action?", Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Checks run in a fixed order: an empty selection, then no valid device, then the general
        /// confirmation, then the large-selection confirmation; the first that fails shows its
        /// message and stops the action.
        /// </summary>
        protected virtual bool ShouldPerformAction(DevicePair[] devices)
        {
            if (RequiresDevices && (devices == null || devices.Length == 0))
            {
                ShowNoDevicesMessage();
                return false;
            }
            else if (!CanPerform(devices))
            {
                ShowNoValidDevicesMessage();
                return false;
            }

            if (RequiresConfirmation)
            {
                if (!ConfirmAction())
                    return false;
            }

            if (RequiresConfirmationForLots && devices.Length > LotsOfDevices)
            {
                if (!ConfirmLotsOfDevices())
                    return false;
            }

            return true;
        }

        #endregion

        #region Protected Virtual Methods

        /// <summary>
        /// Does nothing by default, so a subclass that doesn't override it passes the checks and
        /// performs no work.
        /// </summary>
        protected virtual void RealPerformAction(DevicePair[] devices)
        {

        }

        #endregion
    }
}
