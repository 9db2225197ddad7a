/*
 * Exposes the static NsmActions operations through the INsmActionProvider interface. Each member
 * forwards its arguments unchanged to the NsmActions method of the same name and returns its
 * result. The class holds no state of its own, so code that depends on the interface can be given
 * another implementation without changing NsmActions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Renvetec.UPnP;
using SeldaVio.Renvetec.Recording;

namespace SeldaVio.Renvetec.Nsm
{
    public class NsmActionProvider:INsmActionProvider
    {
        #region INsmActionProvider Members
        public IPEndPoint GetNsmEndPoint(RenvetecDevice recorder)
        {
            return NsmActions.GetNsmEndPoint(recorder);
        }
        /// <summary>
        /// Null filters are passed on as null; what they mean is decided by NsmActions.GetContents.
        /// </summary>
        public IList<NsmFileResult> GetContents(IPEndPoint ep, string sourceId = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            return NsmActions.GetContents(ep, sourceId, startDate, endDate);
        }
        public IEnumerable<IPEndPoint> GetMemberEndpoints(IPEndPoint ep)
        {
            return NsmActions.GetMemberEndpoints(ep);
        }
        public bool IsNsm(RenvetecDevice device)
        {
            return NsmActions.IsNsm(device);
        }
        /// <summary>
        /// The optional type filter is forwarded unchanged, null included.
        /// </summary>
        public NsmDeviceResults GetDevices(IPEndPoint ep, string type = null)
        {
            return NsmActions.GetDevices(ep, type);
        }
        public NsmDeviceResult GetDevice(IPEndPoint ep, string id)
        {
            return NsmActions.GetDevice(ep, id);
        }
        public void SetAttribute(IPEndPoint ep, string deviceUdn, string attributeName, string attributeValue)
        {
            NsmActions.SetAttribute(ep, deviceUdn, attributeName, attributeValue);
        }
        public void DeleteAttribute(IPEndPoint ep, string deviceUdn, string attributeName)
        {
            NsmActions.DeleteAttribute(ep, deviceUdn, attributeName);
        }
        public void DeleteDevice(IPEndPoint ep, string deviceUdn)
        {
            NsmActions.DeleteDevice(ep, deviceUdn);
        }
        public void SetRecordingForService(IPEndPoint ep, IDevice camera, string serviceType, bool enabled)
        {
            NsmActions.SetRecordingForService(ep, camera, serviceType, enabled);
        }
        /// <summary>
        /// The nullable result comes straight from NsmActions, so callers must handle null as well
        /// as true and false.
        /// </summary>
        public bool? GetRecordingForService(IPEndPoint ep, IDevice device, string serviceType)
        {
            return NsmActions.GetRecordingForService(ep, device, serviceType);
        }
        public void CreateAudioDevice(IPEndPoint ep, string id, string descriptionUrl)
        {
            NsmActions.CreateAudioDevice(ep, id, descriptionUrl);
        }
        /// <summary>
        /// The only member that takes no endpoint; it finds the recorder from a device list and an
        /// attribute source instead.
        /// </summary>
        public RenvetecDevice GetNsmOfCamera(IDeviceList deviceList, ISmAttributes smAttributes, IDevice camera)
        {
            return NsmActions.GetNsmOfCamera(deviceList, smAttributes, camera);
        }
        /// <summary>
        /// Schedule entries need the device list as well as the endpoint, and both are passed
        /// through unchanged.
        /// </summary>
        public void SaveScheduleEntry(IPEndPoint ep, ScheduleEntry entry, IDeviceList deviceList)
        {
            NsmActions.SaveScheduleEntry(ep, entry, deviceList);
        }
        public void DeleteScheduleEntry(IPEndPoint ep, ScheduleEntry entry, IDeviceList deviceList)
        {
            NsmActions.DeleteScheduleEntry(ep, entry, deviceList);
        }
        #endregion
    }  
}
