/*
 * Orders device actions for sorting. Objects that are not device actions come first, then actions
 * with sub-actions before those without, and ties are broken by name using culture-sensitive
 * string comparison.
 */
using System.Collections;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    public class DeviceActionComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            IDeviceAction action = x as IDeviceAction;
            IDeviceAction otherAction = y as IDeviceAction;

            if (action == null && otherAction == null)
                return 0;

            if (action == null)
                return -1;

            if (otherAction == null)
                return 1;

            if (action.SubActionCount == 0 && otherAction.SubActionCount > 0)
                return 1;

            if (otherAction.SubActionCount == 0 && action.SubActionCount > 0)
                return -1;

            return string.Compare(action.Name, otherAction.Name);
        }
    }
}
