/*
 * Turns the selected devices into a filter expression on one column and hands it to the main
 * window. The subclass chooses which device value is read; the friendly-name subclass uses the
 * column name. A single distinct value gives "column is value", while several give "column in
 * (...)".
 */
using System;
using System.Linq;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public abstract class IsOrInFilter : DeviceFilterAction
    {
        private readonly string _keyName;

        protected IsOrInFilter(string keyName)
        {
            _keyName = keyName;
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            // Null becomes an empty literal and single quotes are doubled, so O'Hare gives
            // 'O''Hare'. Distinct runs after quoting, so two devices with the same name count as
            // one value and take the "is" form.
            var values = devices.Select(pair => string.Format("'{0}'", (SelectDeviceValue(pair) ?? string.Empty).Replace("'", "''"))).Distinct().ToArray();
            var sqlValueString = string.Join(", ", values);

            if (values.Length > 1)
            {
                //there is more than one device selected, so sql will need an in qualifier
                MainWindow.SetFilter(_keyName + " in (" + sqlValueString + ")");
            }
            else
            {
                MainWindow.SetFilter(_keyName + " is " + sqlValueString);
            }
        }

        protected abstract string SelectDeviceValue(DevicePair pair);
    }

    public class FriendlyNameDeviceFilter : IsOrInFilter
    {
        private readonly ISmRegistrationInfo _smRegistrationInfo;

        public override string Name
        {
            get { return "Friendly Name"; }
        }

        public FriendlyNameDeviceFilter(ISmRegistrationInfo smRegistrationInfo) : base("name")
        {
            _smRegistrationInfo = smRegistrationInfo;
        }

        protected override string SelectDeviceValue(DevicePair pair)
        {
            return _smRegistrationInfo.GetFriendlyName(pair.RenvetecDevice);
        }
    }
}
