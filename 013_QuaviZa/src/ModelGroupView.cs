/*
 * Groups devices by the Model of their RenvetecDevice, with one pair per RenvetecDevice built from
 * its MainDevice rather than from its whole device tree. The device list applies the filter.
 * Groups are rebuilt with the groups view's sorter detached while items are added.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Renvetec.Controls;
using SeldaVio;
using SeldaVio.Collections;
using SeldaVio.Renvetec;
using UtilitiesBase;

namespace QuaviZa
{
   internal class ModelGroupView : GroupView
   {
      private readonly IDeviceList _deviceList;

      public ModelGroupView(
         ListView groups, ListView devices, IDeviceList deviceList, IDeviceFilterProvider filterProvider,
         ISmRegistrationInfo smRegistrationInfo, IRenvetecDeviceDisplayInfo deviceDisplayInfo)
         : base(groups, devices, filterProvider, smRegistrationInfo, deviceDisplayInfo)
      {
         groups.Columns[0].Text = "Model";
         _deviceList = deviceList;
      }

      protected override DevicePair[] DevicePairsFromRenvetecDevices(IEnumerable<RenvetecDevice> renvetecDevices)
      {
         // Each owner appears once, under its main device, even when it has embedded devices. This
         // keeps incremental adds and removals consistent with the groups built in
         // CreateDeviceGroups.
         return renvetecDevices.Select(ed => new DevicePair(ed, ed.MainDevice)).ToArray();
      }

      public override void SortDevices(int sortColumn)
      {
         switch (sortColumn)
         {
            case 1:
               // These column rules match the device type view: column 1 sorts as IP addresses and
               // group columns 1 and 2 sort as integers.
               ListViewColumnSorter.PerformSort(Devices, sortColumn, typeof(IPAddress), new IPAddressComparer());
               break;
            default:
               ListViewColumnSorter.PerformSort(Devices, sortColumn, typeof(string), null);
               break;
         }
      }

      public override void SortGroups(int column)
      {
         switch (column)
         {
            case 1:
            case 2:
               ListViewColumnSorter.PerformSort(Groups, column, typeof(int), null);
               break;
            default:
               ListViewColumnSorter.PerformSort(Groups, column, typeof(string), null);
               break;
         }
      }

      public override void PopulateGroups()
      {
         // Saves the sorter of the groups view. WinForms sorts on every insert while a sorter is
         // set, so the sorter is cleared during the fill, and restoring it sorts the finished list
         // once.
         var deviceSorter = Groups.ListViewItemSorter;
         Devices.BeginUpdate();
         ClearDeviceItems();
         Devices.EndUpdate();

         Groups.BeginUpdate();
         ClearGroupItems();
         Groups.ListViewItemSorter = null;

         var groups = CreateDeviceGroups();
         foreach (var t in groups)
            AddGroup(t.Key).AddDevices(t);

         Groups.ListViewItemSorter = deviceSorter;
         Groups.EndUpdate();
      }

      protected override IEnumerable<DeviceGroup> CreateDeviceGroups()
      {
         // The device list applies the filter itself here, and groups hold main devices only,
         // matching DevicePairsFromRenvetecDevices.
         var groups = DeviceGroups.CreateGroups(
            _deviceList.GetRenvetecDevices(FilterProvider.DeviceFilter).Select(e => new DevicePair(e, e.MainDevice)),
            GetGroupName);

         return groups;
      }

      protected override string GetGroupName(DevicePair device)
      {
         // The group key is Model alone, with none of the null checks the device type view makes.
         return device.RenvetecDevice.Model;
      }
   }
}
