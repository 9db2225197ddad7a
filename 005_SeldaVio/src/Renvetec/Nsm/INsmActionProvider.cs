/*
 * Declares operations on an NSM that is addressed by IP endpoint. They cover finding a recorder's
 * endpoint, listing recorded file contents, member endpoints and devices, editing or deleting
 * device attributes and devices, per-service recording flags, audio devices and schedule entries.
 * Most members take an IPEndPoint, the same type that GetNsmEndPoint returns for a recorder.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Renvetec.UPnP;
using SeldaVio.Renvetec.Recording;

namespace SeldaVio.Renvetec.Nsm
{
    public interface INsmActionProvider
    {
        IPEndPoint GetNsmEndPoint(RenvetecDevice recorder);
        IList<NsmFileResult> GetContents(IPEndPoint ep, string sourceId = null, DateTime? startTime = null, DateTime? endTime = null);
        IEnumerable<IPEndPoint> GetMemberEndpoints(IPEndPoint ep);
        bool IsNsm(RenvetecDevice device);
        /// <summary>
        /// A null or empty type gives every device the NSM knows.
        /// </summary>
        NsmDeviceResults GetDevices(IPEndPoint ep, string type = null);
        /// <summary>
        /// Null when the NSM knows no device with this id.
        /// </summary>
        NsmDeviceResult GetDevice(IPEndPoint ep, string id);
        void SetAttribute(IPEndPoint ep, string deviceUdn, string attributeName, string attributeValue);
        void DeleteAttribute(IPEndPoint ep, string deviceUdn, string attributeName);
        void DeleteDevice(IPEndPoint ep, string deviceUdn);
        void SetRecordingForService(IPEndPoint ep, IDevice camera, string serviceType, bool enabled);
        /// <summary>
        /// The nullable bool result allows null as a third outcome besides true and false.
        /// </summary>
        bool? GetRecordingForService(IPEndPoint ep, IDevice device, string serviceType);
        void CreateAudioDevice(IPEndPoint ep, string id, string descriptionUrl);
        /// <summary>
        /// Unlike the endpoint-based members, this one finds the camera's NSM from the device list
        /// and SM attributes.
        /// </summary>
        RenvetecDevice GetNsmOfCamera(IDeviceList deviceList, ISmAttributes smAttributes, IDevice camera);
        void SaveScheduleEntry(IPEndPoint ep, ScheduleEntry entry, IDeviceList deviceList);
        void DeleteScheduleEntry(IPEndPoint ep, ScheduleEntry entry, IDeviceList deviceList);
    }
}
