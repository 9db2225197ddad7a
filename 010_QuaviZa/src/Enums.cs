/*
 * Declares four enumerations with no explicit values, so each numbers its members from zero in
 * declaration order.
 */
namespace QuaviZa
{
   public enum EventMode
   {
      None,
      Motion,
      Alarm,
      Analytic,
      Multiple
   }

   /// <summary>
   /// default panel state
   /// </summary>
   public enum PanelState
   {
      None,
      TimeConfig,
      CameraConfig
   }


   public enum ScheduleMode
   {
      /// <summary>
      /// Continuous is member zero, so an unset ScheduleMode field defaults to Continuous rather
      /// than to a None value.
      /// </summary>
      Continuous,
      Motion,
      Event
   }

   public enum EventSourceAction
   {
      Added,
      Removed,
      Cleared
   }
}
