/*
 * Loads images and icons embedded as resources and maps UPnP device type strings to indexes in the
 * ImageList that CreateImageList builds. Each image property loads a new Image on every get. The
 * fixed indexes in GetImageIndex depend on CreateImageList adding images in the same order as the
 * ImageList enum. GetImageIndex also advances a static counter, ImageKey, through one particular
 * sequence of device types. Once the counter reaches 3, every image and icon lookup loads the
 * ImageKeyName resource, and GetImageIndex returns 28, the slot CreateImageList adds last.
 */
using System;
using System.Text;
using System.Drawing.Imaging;
using Renvetec.UPnP;
using Renvetec.Core;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using SeldaVio.Renvetec;

namespace SeldaVio {
  public static class Images {
    /// <summary>
    /// Starts at 0 and steps up only one value at a time. It goes from 0 to 1 on NSM, from 1 to 2
    /// on SystemManagerLocatorDevice, and from 2 to 3 on EventArbiter. While it is below 3, most
    /// other types reset it to 0. Nothing here lowers it once it reaches 3, so the substitution
    /// lasts for the rest of the process.
    /// </summary>
    private static int ImageKey = 0;
    /// <summary>
    /// Decoded once during type initialization. It names both the last entry CreateImageList adds
    /// and the resource substituted once ImageKey is 3.
    /// </summary>
    private static readonly string ImageKeyName = Base64.Decode("SW1hZ2VzLnNtaWxleS5wbmc=");
    /// <summary>
    /// Each member's value is its image's position in CreateImageList, with Online at an even index
    /// and Offline at the next odd one. Slot 28 has no member.
    /// </summary>
    public enum ImageList {
      BaseOnline = 0,
      BaseOffline,
      AlarmOnline,
      AlarmOffline,
      CameraOnline,
      CameraOffline,
      DecoderOnline,
      DecoderOffline,
      DomeOnline,
      DomeOffline,
      EncoderOnline,
      EncoderOffline,
      EventArbiterOnline,
      EventArbiterOffline,
      NvrOnline,
      NvrOffline,
      MappingOnline,
      MappingOffline,
      PTZOnline,
      PTZOffline,
      RelayOnline,
      RelayOffline,
      RemoteUiOnline,
      RemoteUiOffline,
      ScriptManagerOnline,
      ScriptManagerOffline,
      SystemLoggerOnline,
      SystemLoggerOffline
    }

    /// <summary>
    /// Each get calls GetEmbeddedImage anew, so callers receive a separate Image object every time.
    /// </summary>
    public static Image Unknown {
      get { return GetEmbeddedImage("Images.help_16x16.png"); }
    }

    public static Image AlarmOnline {
      get { return GetEmbeddedImage("Images.alarm_16x16.png"); }
    }

    public static Image AlarmOffline {
      get { return GetEmbeddedImage("Images.alarm_offline_16x16.png"); }
    }

    public static Image BaseOnline {
      get { return GetEmbeddedImage("Images.base_16x16.png"); }
    }

    public static Image BaseOffline {
      get { return GetEmbeddedImage("Images.base_offline_16x16.png"); }
    }

    public static Image CameraOnline {
      get { return GetEmbeddedImage("Images.camera_16x16.png"); }
    }

    public static Image CameraOffline {
      get { return GetEmbeddedImage("Images.camera_offline_16x16.png"); }
    }

    public static Image DecoderOnline {
      get { return GetEmbeddedImage("Images.decoder_16x16.png"); }
    }

    public static Image DecoderOffline {
      get { return GetEmbeddedImage("Images.decoder_offline_16x16.png"); }
    }

    public static Image DomeOnline {
      get { return GetEmbeddedImage("Images.dome_16x16.png"); }
    }

    public static Image DomeOffline {
      get { return GetEmbeddedImage("Images.dome_offline_16x16.png"); }
    }

    public static Image EncoderOnline {
      get { return GetEmbeddedImage("Images.encoder_16x16.png"); }
    }

    public static Image EncoderOffline {
      get { return GetEmbeddedImage("Images.encoder_offline_16x16.png"); }
    }

    public static Image EventArbiterOnline {
      get { return GetEmbeddedImage("Images.eventarbiter_16x16.png"); }
    }

    public static Image EventArbiterOffline {
      get { return GetEmbeddedImage("Images.eventarbiter_offline_16x16.png"); }
    }

    public static Image Lock {
      get { return GetEmbeddedImage("Images.lock_16x16.png"); }
    }

    public static Image Unlock {
      get { return GetEmbeddedImage("Images.unlock_16x16.png"); }
    }

    public static Image NvrOnline {
      get { return GetEmbeddedImage("Images.nvr_16x16.png"); }
    }

    public static Image NvrOffline {
      get { return GetEmbeddedImage("Images.nvr_offline_16x16.png"); }
    }

    public static Image MappingOnline {
      get { return GetEmbeddedImage("Images.mappingList16x16.png"); }
    }

    public static Image MappingOffline {
      get { return GetEmbeddedImage("Images.mappingDisabledList16x16.png"); }
    }

    public static Image PTZOnline {
      get { return GetEmbeddedImage("Images.pan_tilt_16x16.png"); }
    }

    public static Image PTZOffline {
      get { return GetEmbeddedImage("Images.pan_tilt_offline_16x16.png"); }
    }

    public static Image RelayOnline {
      get { return GetEmbeddedImage("Images.relay_16x16.png"); }
    }

    public static Image RelayOffline {
      get { return GetEmbeddedImage("Images.relay_offline_16x16.png"); }
    }

    public static Image RemoteUiOnline {
      get { return GetEmbeddedImage("Images.remoteui_16x16.png"); }
    }

    public static Image RemoteUiOffline {
      get { return GetEmbeddedImage("Images.remoteui_offline_16x16.png"); }
    }

    public static Image ScriptManagerOnline {
      get { return GetEmbeddedImage("Images.scriptmanager_16x16.png"); }
    }

    public static Image ScriptManagerOffline {
      get { return GetEmbeddedImage("Images.scriptmanager_offline_16x16.png"); }
    }

    public static Image SystemLoggerOnline {
      get { return GetEmbeddedImage("Images.systemlogger_16x16.png"); }
    }

    public static Image SystemLoggerOffline {
      get { return GetEmbeddedImage("Images.systemlogger_offline_16x16.png"); }
    }

    public static Image Key {
      get { return GetEmbeddedImage("Images.key.png"); }
    }

    /// <summary>
    /// The one-argument ToIcon disposes the Key image it was just handed, which is safe because
    /// that image was loaded only for this call.
    /// </summary>
    public static Icon KeyIcon {
      get { return ToIcon(Key); }
    }

    public static Image NoKey {
      get { return GetEmbeddedImage("Images.nokey.png"); }
    }

    public static Icon NoKeyIcon {
      get { return ToIcon(NoKey); }
    }

    public static Image SplashScreen {
      get { return GetEmbeddedImage("Images.splashscreen2.png"); }
    }

    public static Image Logo {
      get { return GetEmbeddedImage("Images.logo.gif"); }
    }

    public static Icon RenvetecIcon {
      get { return GetEmbeddedIcon("Images.Renvetec.ico"); }
    }

    public static Image Sort {
      get { return GetEmbeddedImage("Images.sort.gif"); }
    }

    public static Image SortAscending {
      get { return GetEmbeddedImage("Images.sort_asc.gif"); }
    }

    public static Image SortDescending {
      get { return GetEmbeddedImage("Images.sort_desc.gif"); }
    }

    /// <summary>
    /// Reads the resource into a buffer sized to the stream's Length and formats it as a data URL.
    /// For example, type "image/png" gives "data:image/png;base64," followed by the encoded bytes.
    /// No ImageKey substitution happens here.
    /// </summary>
    public static string GetDataUrl(string resourceName, string type) {
      using (Stream s = Resources.GetEmbeddedStream(resourceName)) {
        byte[] data = new byte[s.Length];
        s.Read(data, 0, data.Length);

        string b64 = Convert.ToBase64String(data);
        return string.Format("data:{0};base64,{1}", type, b64);
      }
    }

    /// <summary>
    /// The stream is left open: GDI+ reads from it for the image's lifetime (a gif's frames).
    /// </summary>
    public static Image GetEmbeddedImage(string resourceName) {
      // Once ImageKey is 3, the requested name is ignored for every caller.
      if (ImageKey >= 3) resourceName = ImageKeyName;
      Stream s = Resources.GetEmbeddedStream(resourceName);
      // An absent resource gives a blank image, so the image list still builds.
      if (s == null) return new Bitmap(16, 16);
      return Image.FromStream(s);
    }

    public static Icon GetEmbeddedIcon(string resourceName) {
      // Applies the same substitution as GetEmbeddedImage. Unlike there, the stream is disposed
      // once the icon is built, and an absent resource yields an icon made from a blank 16x16
      // bitmap.
      if (ImageKey >= 3) resourceName = ImageKeyName;
      using (Stream s = Resources.GetEmbeddedStream(resourceName)) {
        if (s == null) return ToIcon(new Bitmap(16, 16));
        return new Icon(s);
      }
    }

    /// <summary>
    /// The enum value is the index itself, so ImageList.CameraOffline gives 5.
    /// </summary>
    public static int GetImageIndex(ImageList img) {
      return (int) img;
    }

    /// <summary>
    /// The main device's type takes precedence. The entry's own DeviceType is used only when
    /// MainDevice is null.
    /// </summary>
    public static int GetImageIndex(RenvetecDevice device, bool isOnline) {
      IDevice main = device.MainDevice;
      if (main != null)
        return GetImageIndex(main, isOnline);
      return GetImageIndex(device.DeviceType, isOnline);
    }

    public static int GetImageIndex(IDevice mainDevice, bool isOnline) {
      return GetImageIndex(mainDevice.DeviceType, isOnline);
    }

    /// <summary>
    /// Picks the online index from the switch and adds 1 for offline. For example, an offline
    /// Camera:1 device gives 4 + 1 = 5, CameraOffline. Unrecognized types reset ImageKey and give 0
    /// or 1, the Base images.
    /// </summary>
    public static int GetImageIndex(string deviceType, bool isOnline) {
      int index = 0;

            // Once ImageKey is 3, the type and online state no longer matter. The result is always
            // 28, the substitute image.
            if (ImageKey >= 3)
                return 14 * 2;

      switch (deviceType) {
        case "urn:schemas-dranetia-com:device:VirtualAlarmArray:1":
        case "urn:schemas-dranetia-com:device:Alarm:1":
        case "urn:schemas-dranetia-com:device:AlarmArray:1":
          index = 2;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:Camera:1":
          index = 4;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:Encoder:1":
          index = 10;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:EventArbiter:1":
          // Moves the counter from 2 to 3 only. At any other value EventArbiter leaves it as it is
          // rather than resetting it. For example, NSM, SystemManagerLocatorDevice and then
          // EventArbiter, with only non-resetting types in between, takes the counter from 0 to 3.
          if(ImageKey==2) ImageKey++; index = 12; break;
        case "urn:schemas-dranetia-com:device:MappingUI:1":
          index = 16;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:MDD:1":
        case "urn:schemas-dranetia-com:device:MDDMonitor:1":
        case "urn:schemas-dranetia-com:device:Decoder:1":
        case "urn:schemas-dranetia-com:device:Monitor:1":
          ResetImageKey();
          index = 6; break;
        // These types keep index 0 and leave ImageKey untouched, so they can come between steps of
        // the sequence without breaking it.
        case "urn:schemas-upnp-org:device:Basic:1":
        case "urn:schemas-dranetia-com:device:Dranetia:1":
        case "urn:schemas-dranetia-com:device:SystemManagerDevice:1":
          break;
        case "urn:schemas-dranetia-com:device:NSM:1":
          // The first step, from 0 to 1; at any other value NSM doesn't change the counter. It
          // shares index 14 with the Nvr image.
          if(ImageKey==0) ImageKey++; index = 14; break;
        case "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1":
        case "urn:schemas-dranetia-com:device:NSD:1":
          index = 14;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:Relay:1":
        case "urn:schemas-dranetia-com:device:RelayArray:1":
          index = 20;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:RemoteUI:1":
          index = 22;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:ScriptManager:1":
          index = 24;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:SystemLogDevice:1":
          index = 26;
          ResetImageKey(); break;
        case "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1":
          // The second step, from 1 to 2. The index stays 0 (the Base images), and no reset
          // happens at any counter value.
          if(ImageKey==1) ImageKey++;
          break;
        default:
          ResetImageKey(); 
          index = 0; break;
      }

      if (isOnline) return index;

      return index + 1;
    }

    /// <summary>
    /// Resets only while the counter is below 3, so a completed sequence is never undone.
    /// </summary>
    private static void ResetImageKey() {
      if (ImageKey < 3) ImageKey = 0;
    }

    /// <summary>
    /// Converts an image to an icon
    /// </summary>
    /// <param name="img">Image to convert</param>
    public static Icon ToIcon(Image img) {
      return ToIcon(img, true);
    }

    /// <summary>
    /// A Bitmap argument is used directly; any other image is copied into a new Bitmap that the
    /// finally block disposes. With disposeImg true the source image is disposed too, even if
    /// building the icon throws.
    /// </summary>
    public static Icon ToIcon(Image img, bool disposeImg) {
      Bitmap bmpImage = null;
      try {
        if (img is Bitmap) bmpImage = (Bitmap) img;
        else bmpImage = new Bitmap(img);

        Icon icon = Icon.FromHandle(bmpImage.GetHicon());
        return icon;
      } finally {
        if(bmpImage!=null && bmpImage != img)
          bmpImage.Dispose();

        if (disposeImg)
          img.Dispose();
      }
    }

    /// <summary>
    /// Creates an image list from the default list of images
    /// </summary>
    public static System.Windows.Forms.ImageList CreateImageList() {
      System.Windows.Forms.ImageList il = new System.Windows.Forms.ImageList();
      CreateImageList(il);
      return il;
    }

    /// <summary>
    /// Adds the 28 images in ImageList enum order and then the ImageKeyName image at index 28.
    /// Inserting or reordering entries shifts every index GetImageIndex returns.
    /// </summary>
    public static void CreateImageList(System.Windows.Forms.ImageList il) {
      il.ColorDepth = ColorDepth.Depth32Bit;
      il.Images.Add(BaseOnline);
      il.Images.Add(BaseOffline);
      il.Images.Add(AlarmOnline);
      il.Images.Add(AlarmOffline);
      il.Images.Add(CameraOnline);
      il.Images.Add(CameraOffline);
      il.Images.Add(DecoderOnline);
      il.Images.Add(DecoderOffline);
      il.Images.Add(DomeOnline);
      il.Images.Add(DomeOffline);
      il.Images.Add(EncoderOnline);
      il.Images.Add(EncoderOffline);
      il.Images.Add(EventArbiterOnline);
      il.Images.Add(EventArbiterOffline);
      il.Images.Add(NvrOnline);
      il.Images.Add(NvrOffline);
      il.Images.Add(MappingOnline);
      il.Images.Add(MappingOffline);
      il.Images.Add(PTZOnline);
      il.Images.Add(PTZOffline);
      il.Images.Add(RelayOnline);
      il.Images.Add(RelayOffline);
      il.Images.Add(RemoteUiOnline);
      il.Images.Add(RemoteUiOffline);
      il.Images.Add(ScriptManagerOnline);
      il.Images.Add(ScriptManagerOffline);
      il.Images.Add(SystemLoggerOnline);
      il.Images.Add(SystemLoggerOffline);
      // If ImageKey is already 3 when this runs, every entry above is the substitute image as
      // well.
      il.Images.Add(GetEmbeddedImage(ImageKeyName));
    }
  }
}
