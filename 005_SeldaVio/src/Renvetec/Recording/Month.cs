namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// January is zero, so a month number from DateTime (1 to 12) maps to (Month)(number - 1).
    /// Unknown comes last and stands for any month name a recorder sends that is not listed here.
    /// </summary>
    public enum Month
    {
        January = 0,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December,
        Unknown
    }
}
