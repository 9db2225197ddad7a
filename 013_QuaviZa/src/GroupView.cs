/*
 * Keeps a groups list view and a devices list view in step with a changing set of devices.
 * Subclasses decide how devices become pairs and what group each pair names. This class builds the
 * group items, fills the devices view for the one selected group and applies added or removed
 * batches incrementally. Each incoming RenvetecDevice batch becomes a DevicePair array that is
 * passed to the matching protected handler inside a ListViewHelper.Update scope on the groups
 * view. A dictionary keyed by device UDN mirrors the devices view, so device items must be added
 * and removed only through the helpers that update both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Collections;
using SeldaVio.Renvetec;
using Renvetec.UPnP;
using UtilitiesBase;
using Renvetec.Controls;
using Renvetec.Core;

namespace QuaviZa
{
   internal abstract class GroupView
   {
      /// <summary>
      /// Maps DeviceUdn to the item shown in the devices view. It lets AddDeviceToListView skip a
      /// UDN that is already shown, and it lets removal find an item without scanning the list.
      /// </summary>
      private readonly Dictionary<string, DeviceItem> _deviceItemCache =
         new Dictionary<string, DeviceItem>();

      protected readonly IDeviceFilterProvider FilterProvider;
      private readonly ISmRegistrationInfo _smRegistrationInfo;
      private readonly IRenvetecDeviceDisplayInfo _defaultDeviceInfo;

      public GroupView(ListView groups, ListView devices, IDeviceFilterProvider filterProvider,
         ISmRegistrationInfo smRegistrationInfo, IRenvetecDeviceDisplayInfo deviceDisplayInfo)
      {
         FilterProvider = filterProvider;
         _smRegistrationInfo = smRegistrationInfo;
         _defaultDeviceInfo = deviceDisplayInfo;
         Groups = groups;
         Devices = devices;
         // This runs after Devices is assigned because it copies the view's existing items into
         // the cache.
         PopulateDeviceItemCache();
      }

      public ListView Groups { get; private set; }

      public ListView Devices { get; private set; }

      public DeviceGroupItem SelectedGroup
      {
         // Gives null when no group or several groups are selected, so a multi-selection is
         // treated like no selection.
         get { return Groups.SelectedItems.Count == 1 ? (DeviceGroupItem)Groups.SelectedItems[0] : null; }
      }

      public abstract void SortDevices(int sortColumn);
      public abstract void SortGroups(int column);

      public virtual void DevicesOffline(IEnumerable<RenvetecDevice> renvetecDevices)
      {
         // The method group binds to the protected DevicePair overload, because only that overload
         // fits Action<DevicePair[]>.
         DevicePairAction(DevicesOffline, renvetecDevices);
      }

      public virtual void DevicesRemoved(IEnumerable<RenvetecDevice> renvetecDevices)
      {
         DevicePairAction(DevicesRemoved, renvetecDevices);
      }

      public virtual void DevicesAdded(IEnumerable<RenvetecDevice> renvetecDevices)
      {
         DevicePairAction(DevicesAdded, renvetecDevices);
      }

      /// <summary>
      /// Does nothing here, so offline devices keep their items unless a subclass overrides this.
      /// </summary>
      protected virtual void DevicesOffline(IEnumerable<DevicePair> pairs)
      {
      }

      protected virtual void DevicesRemoved(IEnumerable<DevicePair> pairs)
      {
         var renvetecDeviceGroups =
            pairs.GroupBy(pair => GetGroupItem(GetGroupName(pair)))
               .Select(group => group);
         var count = 0;
         foreach (var renvetecDevices in renvetecDeviceGroups)
         {
            var groupItem = renvetecDevices.Key;
            if (groupItem == null)
               continue;

            foreach (var device in renvetecDevices)
            {
               count++;
               groupItem.RemoveDevice(device);
               // Only the selected group has items in the devices view. Other groups update just
               // their own device lists.
               if (groupItem == SelectedGroup)
                  RemoveDeviceFromListView(device);
            }
            // A group left empty by this batch is removed from the groups view.
            if (groupItem.DeviceCount == 0)
               groupItem.Remove();
         }

         // When more than 100 pairs are removed, for example 150, a collection runs on a thread
         // pool thread and traces the count along with the memory difference measured around it.
         if (count > 100)
            ThreadPool.QueueUserWorkItem(arg =>
            {
               var mem1 = GC.GetTotalMemory(false);
               GC.Collect();
               var mem2 = GC.GetTotalMemory(false);
               Trace.TraceInformation("GroupView invoked GC.Collect() released {0} items taking {1}bytes.", count, mem1 - mem2);
            });
      }

      protected virtual void DevicesAdded(IEnumerable<DevicePair> pairs)
      {
         var renvetecDeviceGroups =
            pairs.GroupBy(pair => AddGroup(GetGroupName(pair)))
               .Select(group => group).ToArray();

         using (Helper.Trace("BulkDeviceAdded - " + renvetecDeviceGroups.Length))
            foreach (var renvetecDevices in renvetecDeviceGroups)
            {
               renvetecDevices.Key.AddDevices(renvetecDevices);

               if (renvetecDevices.Key != SelectedGroup)
                  continue;

               using (Helper.Trace("BulkDevicesAddedItems"))
               using (ListViewHelper.Update(Devices, false, true))
               {
                  foreach (var pair in renvetecDevices)
                     AddDeviceToListView(pair);
               }
            }
      }

      public virtual void PopulateGroups()
      {
         // Device items are cleared first because they belong to a selected group that disappears
         // along with the group items.
         using (ListViewHelper.Update(Devices, false, true))
            ClearDeviceItems();

         using (ListViewHelper.Update(Groups, false, true))
         {
            ClearGroupItems();

            foreach (var t in CreateDeviceGroups())
               AddGroup(t.Key).AddDevices(t);
         }
      }

      public virtual void PopulateDevices()
      {
         var selectedGroup = SelectedGroup;
         using (ListViewHelper.Update(Devices, false, true))
         {
            ClearDeviceItems();
            if (selectedGroup == null)
               return;

            foreach (var pair in selectedGroup.Devices)
               AddDeviceItem(new DeviceItem(_smRegistrationInfo, _defaultDeviceInfo, pair));

            // When a group holds a single device, that device is selected automatically.
            if (Devices.Items.Count == 1)
               Devices.Items[0].Selected = true;
         }
      }

      protected void DevicePairAction(Action<DevicePair[]> action, IEnumerable<RenvetecDevice> renvetecDevices)
      {
         var pairs = DevicePairsFromRenvetecDevices(renvetecDevices);
         using (ListViewHelper.Update(Groups, false, false))
            action(pairs);
      }

      protected virtual DevicePair[] DevicePairsFromRenvetecDevices(IEnumerable<RenvetecDevice> renvetecDevices)
      {
         // Each RenvetecDevice gives one pair for every device that FlattenTree yields from its
         // Device through the Devices children. Every pair carries the owning RenvetecDevice.
         var pairs = renvetecDevices.SelectMany(renvetecDevice => renvetecDevice.Device.FlattenTree(device => device.Devices),
            (renvetecDevice, dev) => new DevicePair(renvetecDevice, dev)).ToArray();
         return pairs;
      }

      public virtual void FilterChanged()
      {
         var selectedGroup = SelectedGroup;
         PopulateGroups();
         if (selectedGroup == null)
            return;

         // PopulateGroups discarded the old item, so the group is found again by its text. If the
         // filter has removed it, the devices view is emptied instead.
         selectedGroup = GetGroupItem(selectedGroup.Text);
         if (selectedGroup != null)
            selectedGroup.Selected = true;
         else
            ClearDeviceItems();
      }

      protected DeviceGroupItem AddGroup(string name)
      {
         var groupItem = GetGroupItem(name);
         // Matching is by item text, so repeated calls with the same name share one item.
         if (groupItem == null)
         {
            groupItem = new DeviceGroupItem(name);
            Groups.Items.Add(groupItem);
         }
         return groupItem;
      }

      protected void ClearGroupItems()
      {
         ListViewHelper.Clear(Groups);
      }

      protected void ClearDeviceItems()
      {
         _deviceItemCache.Clear();
         ListViewHelper.Clear(Devices);
      }

      private void PopulateDeviceItemCache()
      {
         _deviceItemCache.Clear();
         foreach (DeviceItem item in Devices.Items)
            _deviceItemCache[item.DeviceUdn] = item;
      }

      protected void AddDeviceItem(DeviceItem deviceItem)
      {
         _deviceItemCache[deviceItem.DeviceUdn] = deviceItem;
         ListViewHelper.Add(Devices, deviceItem);
      }

      private void RemoveDeviceItem(DeviceItem item)
      {
         ListViewHelper.Remove(Devices, item);
         _deviceItemCache.Remove(item.DeviceUdn);
      }

      private DeviceGroupItem GetGroupItem(string value)
      {
         // Scans the group items in order and returns the first whose text equals the value, or
         // null.
         return (from DeviceGroupItem @group in Groups.Items where @group.Text == value select @group).FirstOrDefault();
      }

      private DeviceItem GetDeviceItem(string udn)
      {
         return _deviceItemCache.ContainsKey(udn) ? _deviceItemCache[udn] : null;
      }

      private void AddDeviceToListView(DevicePair pair)
      {
         var deviceItem = GetDeviceItem(pair.Device.UDN);
         // A UDN that is already in the view is not added a second time, even when a batch repeats
         // a device.
         if (deviceItem == null)
            AddDeviceItem(new DeviceItem(_smRegistrationInfo, _defaultDeviceInfo, pair.RenvetecDevice,
               pair.Device));
      }

      private void RemoveDeviceFromListView(DevicePair pair)
      {
         var udn = pair.Device.UDN;
         var deviceItem = GetDeviceItem(udn);
         if (deviceItem != null)
            RemoveDeviceItem(deviceItem);
      }

      protected abstract IEnumerable<DeviceGroup> CreateDeviceGroups();
      protected abstract string GetGroupName(DevicePair device);
   }
}
