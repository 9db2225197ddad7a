/*
 * Maps ThreeStateBool to bool?, with any value other than True or False becoming null.
 */
namespace SeldaVio
{
    public static class ThreeStateBoolExtensions
    {
        public static bool? ToBoolean(this ThreeStateBool tsb)
        {
            switch (tsb)
            {
                case ThreeStateBool.True:
                    return true;
                case ThreeStateBool.False:
                    return false;
            }

            return null;
        }

        /// <summary>
        /// Returns null when undetermined, otherwise whether both values are equal:
        /// False.And(false) gives true.
        /// </summary>
        public static bool? And(this ThreeStateBool tsb, bool value)
        {
            var tbool = tsb.ToBoolean();

            if (!tbool.HasValue)
                return null;

            return (value == tbool);
        }
    }
}
