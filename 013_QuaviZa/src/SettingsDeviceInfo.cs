/*
 * Answers display questions from configuration and authorization. Merging comes from a
 * configuration key read with true passed alongside it, and Renvetec mode holds whenever IP camera
 * mode is off.
 */
using SeldaVio;
using UtilitiesBase;
using Renvetec.Core;

namespace QuaviZa
{
   internal class SettingsDeviceInfo : IRenvetecDeviceDisplayInfo
   {
      private readonly IAuthorization _authorization;
      private readonly IConfig _config;

      public SettingsDeviceInfo(IAuthorization authorization, IConfig config)
      {
         _authorization = authorization;
         _config = config;
      }

      public bool MergeSMSyncedAndRegistered
      {
         get
         {
            return _config.Read("Module.SystemAttributes.MergeDeviceSMAttributes", true);
         }
      }

      public bool RenvetecMode
      {
         get { return !_authorization.IPCameraMode; }
      }
   }
}
