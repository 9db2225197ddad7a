/*
 * Holds each device's accepted state as this accessor's value, keyed by UDN. Values are fetched
 * directly from SystemManager, not parsed from results. The parameterless GetAttributes replaces
 * the whole set, while the device overload updates one entry. Both log a SoapException and return
 * false.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio
{
    public class SmRegisteredAccessor : SmAttributeAccessor
    {
        public static string DefaultAttribute = "SmRegistered";
        public SmRegisteredAccessor()
            : base(DefaultAttribute, new string[] { "urn:schemas-upnp-org:device:Basic:1" })
        {}

        public override bool GetAttributes()
        {
            DeviceKeyResults results;

            try
            {
                results = SystemManager.SmGetKeys(GetKeysFlags.AcceptedState, true);

                lock(SyncRoot)
                {
                    // Clearing and refilling under one lock means code that locks SyncRoot never
                    // sees a half-built set, and devices absent from the new results drop out.
                    ClearValuesInternal();

                    foreach (DeviceKey key in results)
                        SetValueInternal(key.Udn, key.Accepted);
                }
            }
            catch(SoapException ex)
            {
                ErrorLog.WriteEntry(ex);
                
                // When SmGetKeys throws, the lock is never entered, so the earlier values remain
                // untouched.
                return false;
            }

            return true;
        }

        public override bool GetAttributes(RenvetecDevice device)
        {
            DeviceKey key;

            try
            {
                key = SystemManager.SmGetKey(GetKeysFlags.AcceptedState, device.UDN);

                lock (SyncRoot)
                    SetValueInternal(key.Udn, key.Accepted);
            }
            catch(SoapException ex)
            {
                ErrorLog.WriteEntry(ex);
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Left empty because this accessor fills its values in GetAttributes.
        /// </summary>
        public override void ParseResults(SeldaVio.Renvetec.DeviceResults results)
        {}
    }
}
