namespace QuaviZa
{
   /// <summary>
   /// Which kind of event triggers recording; Multiple covers a schedule combining more than one
   /// kind.
   /// </summary>
   public enum EventMode
   {
      None,
      Motion,
      Alarm,
      Analytic,
      Multiple
   }

   /// <summary>
   /// Defines the operation mode for the model state
   /// </summary>
   public enum ModelState
   {
      /// <summary>
      /// Object is the same as the database
      /// </summary>
      Saved,
      /// <summary>
      /// object has been modified since last saved 
      /// </summary>
      Modified,
      /// <summary>
      /// the object is slated to be deleted
      /// </summary>
      Delete,
      /// <summary>
      /// this is a new object it has not been saved yet
      /// </summary>
      New
   }

   /// <summary>
   /// default panel state
   /// </summary>
   public enum PanelState
   {
      /// <summary>
      /// None means no configuration panel is open.
      /// </summary>
      None,
      TimeConfig,
      CameraConfig
   }


   /// <summary>
   /// How often a schedule repeats.
   /// </summary>
   public enum RecurrencePatternMode
   {
      Daily,
      Weekly,
      Monthly,
      Yearly
   }

   /// <summary>
   /// Continuous records all the time, Motion on motion detection, Event on selected trigger
   /// events.
   /// </summary>
   public enum ScheduleMode
   {
      Continuous,
      Motion,
      Event
   }

   /// <summary>
   /// Cleared reports that every event was removed at once.
   /// </summary>
   public enum EventSourceAction
   {
      Added,
      Removed,
      Cleared
   }
}
