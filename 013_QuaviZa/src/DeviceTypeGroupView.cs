/*
 * Sorts devices into groups by one segment of their colon-separated device type, keeping only
 * pairs that pass the current device filter, and sets how each column of the two list views
 * compares. Population, selection and incremental updates all come from GroupView; this class
 * supplies only the group key, the filter step and the sort rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Collections;
using Renvetec.Controls;
using UtilitiesBase;
using SeldaVio.Renvetec;

namespace QuaviZa
{
   internal class DeviceTypeGroupView : GroupView
   {
      private readonly IDeviceList _deviceList;

      public DeviceTypeGroupView(ListView groups, ListView devices, IDeviceList deviceList,
         IDeviceFilterProvider filterProvider, ISmRegistrationInfo smRegistrationInfo,
         IRenvetecDeviceDisplayInfo deviceDisplayInfo)
         : base(groups, devices, filterProvider, smRegistrationInfo, deviceDisplayInfo)
      {
         groups.Columns[0].Text = "Device Type";
         _deviceList = deviceList;
      }

      protected override string GetGroupName(DevicePair device)
      {
         // A null pair, a pair without a device or an empty type goes into the "Unknown" group
         // instead of throwing.
         if (device == null || device.Device == null || string.IsNullOrEmpty(device.Device.DeviceType))
            return "Unknown";

         var parts = device.Device.DeviceType.Split(':');
         // Only a type with exactly five parts yields a name. "a:b:c:Printer:1" gives "Printer",
         // while "a:b:Printer" has three parts and gives "Unknown".
         return parts.Length != 5 ? "Unknown" : parts[3];
      }

      public override void SortDevices(int sortColumn)
      {
         switch (sortColumn)
         {
            case 1:
               // Column 1 compares as IPAddress values through IPAddressComparer rather than as
               // text.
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
               // Group columns 1 and 2 compare as integers, so 10 sorts after 9.
               ListViewColumnSorter.PerformSort(Groups, column, typeof(int), null);
               break;
            default:
               ListViewColumnSorter.PerformSort(Groups, column, typeof(string), null);
               break;
         }
      }

      protected override IEnumerable<DeviceGroup> CreateDeviceGroups()
      {
         // The filter is tested against each pair's RenvetecDevice, so every pair of a matching
         // owner is grouped, possibly under different type names.
         var groups = DeviceGroups.CreateGroups(_deviceList.GetDevicePairs()
            .Where(pair => FilterProvider.DeviceFilter.IsMatch(pair.RenvetecDevice)), GetGroupName);

         return groups;
      }
   }
}
