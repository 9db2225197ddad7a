namespace Renvetec.Core
{
    /// <summary>
    /// AssertionConditionType identifies the condition to test in the ArgHelper.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Conditions ArgHelper can test.
        /// </summary>
        IS_TRUE,
        IS_FALSE,
        IS_NULL,
        IS_NOT_NULL,
    }    
}
