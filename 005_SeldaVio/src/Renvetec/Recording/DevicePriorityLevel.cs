namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// Values for <see cref="ScheduleVideoOutput.DeletionPriority"/>, which is a plain number so a
    /// level or a literal can be assigned alike.
    /// </summary>
    public static class DevicePriorityLevel
    {
        public const int Low = 1;
        public const int High = 2;
    }
}
