/*
 * Holds the recording state of one camera as plain data, plus event arguments that pair that state
 * with the Renvetec device and the UPnP device it belongs to. RecordInfo is mutable through public
 * setters, while RecordInfoEventArgs fixes its three values at construction.
 */
using System;
using System.Windows.Forms;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;

namespace QuaviZa.RecordingMonitor
{
    /// <summary>
    /// Every property is a bare get/set over its field, with no validation or change notification.
    /// </summary>
    public class RecordInfo
    {
        private string m_udn;
        /// <summary>
        /// Recording and video presence are kept as strings, not bools, so callers must agree on
        /// their text.
        /// </summary>
        private string m_isRecording;
        private string m_hasVideo;
        private string m_nvrAssociationUdn;
        private RenvetecDevice m_nvr;
        private TimeSpan m_totalVideo;
        private TimeSpan m_missingVideo;
        private double m_availibility;

        /// <summary>
        /// Strings start empty rather than null, and both TimeSpans start at TimeSpan.MinValue. Nvr
        /// stays null and Availibility keeps the double default of 0.
        /// </summary>
        public RecordInfo()
        {
            this.Udn = string.Empty;
            this.IsRecording = string.Empty;
            this.HasVideo = string.Empty;
            this.NvrAssociationUdn = string.Empty;
            this.TotalVideo = TimeSpan.MinValue;
            this.MissingVideo = TimeSpan.MinValue;
            this.MissingVideo = TimeSpan.MinValue;
        }

        /// <summary>
        /// A unique device name is expected here, but any string is accepted, including empty.
        /// </summary>
        public string Udn
        {
            get { return m_udn; }
            set { m_udn = value; }
        }

        public string IsRecording
        {
            get { return m_isRecording; }
            set { m_isRecording = value; }
        }

        public string HasVideo
        {
            get { return m_hasVideo; }
            set { m_hasVideo = value; }
        }

        /// <summary>
        /// This holds the associated NVR's UDN as text, next to the Nvr property that holds the
        /// device object itself.
        /// </summary>
        public string NvrAssociationUdn
        {
            get { return m_nvrAssociationUdn; }
            set { m_nvrAssociationUdn = value; }
        }

        public SeldaVio.Renvetec.RenvetecDevice Nvr
        {
            get { return m_nvr; }
            set { m_nvr = value; }
        }

        public TimeSpan TotalVideo
        {
            get { return m_totalVideo; }
            set { m_totalVideo = value; }
        }

        public TimeSpan MissingVideo
        {
            get { return m_missingVideo; }
            set { m_missingVideo = value; }
        }

        public double Availibility
        {
            get { return m_availibility; }
            set { m_availibility = value; }
        }
    }

    /// <summary>
    /// Carries one RecordInfo together with the Renvetec device and the UPnP device it describes. The
    /// values can only be set through the constructor.
    /// </summary>
    public class RecordInfoEventArgs : EventArgs
    {
        private RecordInfo m_recordInfo;
        private RenvetecDevice m_renvetecDevice;
        private IDevice m_device;

        /// <summary>
        /// None of the arguments are checked, so null values are stored as given.
        /// </summary>
        public RecordInfoEventArgs(RecordInfo recordInfo, RenvetecDevice renvetecDevice, IDevice device)
        {
            this.RecordInfo = recordInfo;
            this.RenvetecDevice = renvetecDevice;
            this.Device = device;
        }

        public RecordInfo RecordInfo
        {
            get { return m_recordInfo; }
            private set { m_recordInfo = value; }
        }

        public SeldaVio.Renvetec.RenvetecDevice RenvetecDevice
        {
            get { return m_renvetecDevice; }
            private set { m_renvetecDevice = value; }
        }

        public IDevice Device
        {
            get { return m_device; }
            private set { m_device = value; }
        }
    }
}
