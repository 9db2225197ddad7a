/*
 * Represents one camera as a list-view row: name, model, recorder, location, address, recording
 * state and video statistics. Each setter calls OnChanged only when the value really changes, and
 * UpdateSubItems then writes the cell texts. MinValue in the time and availability fields means
 * "not known yet", and those cells stay blank. The Nvr property subscribes to the recorder's
 * events, so a change to the recorder refreshes the row and a removed recorder clears the link.
 */
using System;
using System.Linq;
using Renvetec.Controls;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec;


namespace QuaviZa.RecordingMonitor
{
   public class CameraItem : DeviceItem
   {
      private RenvetecDevice _nvr;
      private string _hasVideo = string.Empty;
      private string _isRecording = string.Empty;
      /// <summary>
      /// MinValue means no figure yet; TotalVideoText and MissingVideoText then return an empty
      /// string.
      /// </summary>
      private TimeSpan _missingVideo = TimeSpan.MinValue;
      private TimeSpan _totalVideo = TimeSpan.MinValue;
      /// <summary>
      /// double.MinValue is the "not computed" sentinel that AvailabilityText checks for.
      /// </summary>
      private double _availability = double.MinValue;

      public CameraItem(ISmRegistrationInfo smRegistrationInfo, RenvetecDevice renvetec, IDevice device) : base(smRegistrationInfo, null, renvetec, device)
      {
         NvrAssoc = string.Empty;
      }

      /// <summary>
      /// Adds empty placeholder cells that UpdateSubItems overwrites by index, so the column order
      /// here and there has to agree.
      /// </summary>
      protected override void CreateSubItems()
      {
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
         SubItems.Add(string.Empty);
      }

      protected override void UpdateSubItems()
      {
         SubItems[0].Text = CameraName;
         SubItems[1].Text = CameraModel;
         SubItems[2].Text = NvrName;
         SubItems[3].Text = Location;
         // Shows the IP address of the device root's remote endpoint, or a blank cell when there
         // is no device.
         SubItems[4].Text = Device != null ? Device.Root.RemoteEndPoint.Address.ToString() : string.Empty;
         SubItems[5].Text = IsRecording;
         SubItems[6].Text = HasVideo;
         SubItems[7].Text = TotalVideoText;
         SubItems[8].Text = MissingVideoText;
         SubItems[9].Text = AvailabilityText;

         // Chooses the row image from whether the device is online.
         ImageIndex = RenvetecDevice.IsOnline ? 4 : 5;
      }

      protected override void OnRemoved()
      {
         base.OnRemoved();
         // Setting Nvr to null unhooks this item's handlers from the recorder's events.
         Nvr = null;
      }

      /// <summary>
      /// When the recorder is removed, the link is cleared through the setter, which also
      /// unsubscribes.
      /// </summary>
      private void OnNvrDeviceRemoved(object sender, EventArgs e) { Nvr = null; }

      private void OnNvrDeviceChanged(object sender, EventArgs e) { OnChanged(); }



      public string IsRecording
      {
         get { return _isRecording; }
         set
         {
            if(value == _isRecording) return;
            _isRecording = value;
            OnChanged();
         }
      }

      public string HasVideo
      {
         get { return _hasVideo; }
         set
         {
            if(value == _hasVideo) return;
            _hasVideo = value;
            OnChanged();
         }
      }

      public string NvrAssoc { get; set; }

      /// <summary>
      /// The handlers are removed from the old recorder before they are attached to the new one, so
      /// the item never stays subscribed to a recorder it has replaced. Assigning null only
      /// detaches.
      /// </summary>
      public RenvetecDevice Nvr
      {
         get { return _nvr; }
         set
         {
            if(value == _nvr) return;

            if(_nvr != null)
            {
               _nvr.Changed -= OnNvrDeviceChanged;
               _nvr.Removed -= OnNvrDeviceRemoved;
            }
            _nvr = value;
            if(value != null)
            {
               _nvr.Changed += OnNvrDeviceChanged;
               _nvr.Removed += OnNvrDeviceRemoved;
            }
            OnChanged();
         }
      }



      public string NvrName
      {
         get
         {
            // With no association the cell reads "None". When an association is set but the
            // recorder is not resolved yet, the cell is blank.
            if(string.IsNullOrEmpty(NvrAssoc))
               return "None";
            var nvr = Nvr;
            if(nvr == null) return string.Empty;
            // The name comes from the network video recorder device nested in the recorder's
            // device tree, not from the root device.
            var device = nvr.Device.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            if(device == null) return string.Empty;
            return SmRegistrationInfo.GetFriendlyName(device, "");
         }
      }

      public string CameraName
      {
         get
         {
            if(Device == null) return string.Empty;
            return SmRegistrationInfo.GetFriendlyName(Device, "");
         }
      }

      public string Location
      {
         get
         {
            if(Device == null) return string.Empty;
            // Uses the first registered location, and "Unknown" when there is none.
            return SmRegistrationInfo.GetLocations(Device).FirstOrDefault() ?? "Unknown";
         }
      }

      public TimeSpan TotalVideo
      {
         get { return _totalVideo; }
         set
         {
            if(value == _totalVideo) return;
            _totalVideo = value;
            OnChanged();
         }
      }

      public TimeSpan MissingVideo
      {
         get { return _missingVideo; }
         set
         {
            if(value == _missingVideo) return;
            _missingVideo = value;
            OnChanged();
         }
      }

      public double Availability
      {
         get { return _availability; }
         set
         {
            // Equals is used instead of ==, so assigning NaN again counts as no change and does
            // not raise OnChanged.
            if(Equals(value, _availability)) return;
            _availability = value;
            OnChanged();
         }
      }

      public string TotalVideoText
      {
         get
         {
            if(TotalVideo == TimeSpan.MinValue)
               return string.Empty;
            // A total of zero shows "None", while MinValue (unknown) stays blank.
            if(TotalVideo == TimeSpan.Zero)
               return "None";
            return TotalVideo.ToLongString();
         }
      }

      public string MissingVideoText
      {
         get
         {
            if(MissingVideo == TimeSpan.MinValue)
               return string.Empty;
            // No missing video shows "No"; any other known span is spelled out in full.
            if(MissingVideo == TimeSpan.Zero)
               return "No";
            return MissingVideo.ToLongString();
         }
      }

      public string AvailabilityText
      {
         get
         {
            if(Equals(Availability, double.MinValue))
               return string.Empty;
            // The "P" format multiplies by 100 and adds a percent sign; for example, 0.975 shows
            // as about 97.50 %, depending on culture.
            return Availability.ToString("P");
         }
      }

      public string CameraModel { get { return Device != null ? Device.ModelName : string.Empty; } }
   }
}
