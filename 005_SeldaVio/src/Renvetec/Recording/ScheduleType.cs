namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// Any type name a recorder sends that is not listed here reads as Unknown.
    /// </summary>
    public enum ScheduleType
    {
        Unknown = 0
    }
}
