/*
 * Holds two display flags that default to true, each settable after construction.
 */
namespace SeldaVio {
  public class RenvetecDeviceDisplayInfo : IRenvetecDeviceDisplayInfo {
    private bool _mergeSMSyncedAndRegistered;
    private bool _renvetecMode;

    /// <summary>
    /// Both flags go through their property setters, and omitted arguments leave each flag true.
    /// </summary>
    public RenvetecDeviceDisplayInfo(bool mergeSMSyncedAndRegistered = true, bool renvetecMode = true) {
      MergeSMSyncedAndRegistered = mergeSMSyncedAndRegistered;
      RenvetecMode = renvetecMode;
    }

    public bool MergeSMSyncedAndRegistered {
      get { return _mergeSMSyncedAndRegistered; }
      set { _mergeSMSyncedAndRegistered = value; }
    }

    public bool RenvetecMode {
      get { return _renvetecMode; }
      set { _renvetecMode = value; }
    }
  }
}
