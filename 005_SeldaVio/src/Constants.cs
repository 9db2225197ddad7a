/*
 * Declares one shared integer constant, Infinite, set to -1.
 */
namespace SeldaVio
{
    public static class Constants
    {
        public const int Infinite = -1;
    }
}
