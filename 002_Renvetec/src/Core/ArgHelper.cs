using System;
using System.Diagnostics;
using System.Globalization;
using System.Security;

namespace Renvetec.Core {
	/// <summary>
    /// Helper class to validate input arguments and simplify the code.
	/// </summary>
	public static class ArgHelper {
		#region asserts

		#region AssertThat
		/// <summary>
		/// Checks that specified exception is not null and has the specified
		/// argument <paramref name="ex"/> and then throws it.
		/// </summary>
        /// <param name="ex">Exception to check.</param>
        [DebuggerHidden]
        public static void Assert(Exception ex)
        {
            // ReSharper disable once ExplicitCallerInfoArgument
            AssertNotNull(ex, "ex");
            // Null-checked first so a null argument fails as ArgumentNullException naming "ex",
            // instead of the NullReferenceException that throwing null would raise.
            Throw(ex);
        }

        /// <summary>
        /// Checks that specified condition is <c>true</c> (if not the exception
        /// is thrown)> 
        /// </summary>
        /// <param name="condition">Condition to check</param>
        [DebuggerHidden]
        public static void AssertThat(bool condition)
        {
            // Throws a bare ArgumentException with neither message nor parameter name, so the
            // failing check can be found only from the stack trace.
            if (false == condition)
                Throw(new ArgumentException());
        }

        /// <summary>
        /// Checks that specified condition is <c>true</c> and then throw the
        /// specified <paramref name="ex"/> exception. If the exception is <c>null</c>
        /// the <see cref="ArgumentException"/> will be thrown.
        /// </summary>
        /// <param name="condition">Condition to check.</param>
        /// <param name="ex">Exception to be thrown.</param>
        [DebuggerHidden]
        public static void AssertThat(bool condition, Exception ex)
        {
            // ReSharper disable once ExplicitCallerInfoArgument
            AssertNotNull(ex, "ex");
            // The exception is checked before the condition, so a null ex throws
            // ArgumentNullException even when the condition holds.
            if (false == condition)
                Throw(ex);
        }
        #endregion

        #region Break
        /// <summary>
        /// Break in the debugger if attached.
        /// </summary>
        [DebuggerHidden]
        public static void Break()
        {
            // Best-effort only: a caller without permission to use the debugger just carries on,
            // and the SecurityException is swallowed.
            try
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
            catch (SecurityException)
            {

            }
        }

        /// <summary>
        /// Break in the debugger if specified value is <c>true</c>.
        /// </summary>
        /// <param name="value">Value to check</param>
        /// <returns>Returns the specified value.</returns>
        [DebuggerHidden]
        public static bool BreakIf(bool value)
        {
            // Returns its input so it can sit inside a condition, e.g. if (ArgHelper.BreakIf(count
            // == 0)) stops there and still takes the branch.
            if (value)
                Break();
            return value;
        }
        #endregion

        #region AssertNotNullOrEmpty
        /// <summary>
        /// Checks that specified string is not null or empty.
        /// </summary>
        /// <param name="argValue">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        [DebuggerHidden]
        public static void AssertNotNullOrEmpty(string argValue, string argName)
        {
            // An empty string is reported as ArgumentNullException as well, so callers cannot tell
            // null from "" by exception type.
            if (string.IsNullOrEmpty(argValue))
                Throw(new ArgumentNullException(argName));
        }
        #endregion

        #region AssertEquals
        /// <summary>
        /// Checks that specified argument is equal to the expected value (also 
        /// validate argument <c>null</c>). 
        /// </summary>
        /// <param name="arg">Object to check.</param>
        /// <param name="value">Expected value.</param>
        /// <param name="argName">Argument name.</param>
        [DebuggerHidden]
        public static void AssertEquals(object arg, object value, string argName)
        {
            // object.Equals accepts null on either side: both null passes, exactly one null fails.
            // The message is formatted with the current culture, unlike the messages in
            // AssertEnum.
            if (false == object.Equals(arg, value))
                Throw(new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                     "Expected value '{0}'", value), argName));
        }
        #endregion

        #region AssertNotNull<T>
        /// <summary>
        /// Checks that specified argument is not <c>null</c> otherwise throws 
        /// exception <see cref="ArgumentNullException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the argument to validate.</typeparam>
        /// <param name="arg">Argument to check.</param>
        /// <param name="argName">Argument name.</param>
        [DebuggerHidden]
        public static void AssertNotNull<T>(this T arg, string argName) where T : class
        {
            // Being an extension method, this can be called on a null receiver as
            // x.AssertNotNull("x"). Comparing as object makes this a reference check, so an ==
            // overload on T is never consulted.
            if (null == (object)arg)
                Throw(new ArgumentNullException(argName));
        }
        #endregion

        #region AssertEnum
        /// <summary>
        /// Checks that specified argument is defined for the specified 
        /// enumeration <typeparamref name="T"/>. If the specified enumeration
        /// is tagged by the <see cref="FlagsAttribute"/> the validation is 
        /// done for the combination of flags otherwise the only value is checked.
        /// </summary>
        /// <typeparam name="T">Enumeration type to validate.</typeparam>
        /// <param name="arg">Enumeration value to check.</param>
        /// <param name="argName">Argument name.</param>
        [DebuggerHidden]
        public static void AssertEnum<T>(T arg, string argName)
            where T : struct, IConvertible
        {
            // Both enum branches throw directly instead of going through Throw, so these failures
            // never stop an attached debugger.
            if (false == typeof(T).IsDefined(typeof(FlagsAttribute), false))
            {
                if (false == Enum.IsDefined(typeof(T), arg))
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                         "Enum value '{0}' is not defined for enumeration '{1}'.", 
                         arg, typeof(T).FullName));
            }
            else // flags
            {
                // check defined flags
                long value = arg.ToInt64(CultureInfo.InvariantCulture);
                bool invalid;
                // Zero passes only if the enum declares a zero member. Otherwise the bits of every
                // declared member are cleared and any bit left over is undefined. Example with
                // A=1, B=2, C=4: 5 clears to 0 and passes; 9 leaves 8 and fails; with no zero
                // member, 0 fails.
                if (0 == value)
                {
                    // if there are no zero defined fields the value is invalid
                    invalid = false == Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), 0));
                }
                else
                {
                    // get the sum of the defined values (if the sum complements
                    // the original value, the value is valid)
                    foreach (T defined in Enum.GetValues(typeof(T)))
                        value &= ~defined.ToInt64(CultureInfo.InvariantCulture);

                    // if the original value does not complement we have some
                    // undefined flag
                    invalid = value != 0;
                }

                if (invalid)
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        "Enum value '{0}' is not valid for flags enumeration '{1}'.",
                         arg, typeof(T).FullName));
            }
        }
        #endregion

        #region AssertValues<T>
        /// <summary>
        /// Checks that specified argument is equal to one of the provided values
        /// otherwise throws exception <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the value to check.</typeparam>
        /// <param name="arg">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        /// <param name="values">Range of allowed values.</param>
        [DebuggerHidden]
        public static void AssertValues<T>(T arg, string argName, params T[] values)
            where T : IComparable
        {
            // Matching uses Equals, not CompareTo. An empty values list makes every argument fail.
            foreach (T value in values)
                if (arg.Equals(value))
                    return;
            Throw(new ArgumentOutOfRangeException(argName));
        }
        #endregion

        #region AssertRange<T>
        /// <summary>
        /// Checks that specified argument is in range of specified minimal and 
        /// maximal value otherwise throws exception <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the value to check.</typeparam>
        /// <param name="arg">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        /// <param name="minValue">Minimal allowed value.</param>
        /// <param name="maxValue">Maximal allowed value.</param>
        [DebuggerHidden]
        public static void AssertRange<T>(T arg, string argName, T minValue, T maxValue)
            where T : IComparable
        {
            // Both bounds are inclusive: for 1..10, 1 and 10 pass, 0 and 11 fail. If minValue
            // exceeds maxValue, no value passes.
            if (arg.CompareTo(minValue) < 0 || arg.CompareTo(maxValue) > 0)
                Throw(new ArgumentOutOfRangeException(argName));
        }
        #endregion

        #region AssertGreatherThan<T>
        /// <summary>
        /// Checks that specified argument is greather than specified value 
        /// otherwise throws exception <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the valeu to check.</typeparam>
        /// <param name="arg">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        /// <param name="value">Expected less value.</param>
        [DebuggerHidden]
        public static void AssertGreaterThan<T>(this T arg, string argName, T value)
            where T : struct, IComparable
        {
            // Strict: a value equal to the bound fails.
            if (false == (arg.CompareTo(value) > 0))
                Throw(new ArgumentOutOfRangeException(argName));
        }
        #endregion

        #region AssertGreatherThanEqual
        /// <summary>
        /// Checks that specified argument is greather than or equals to specified
        /// value otherwise throws exception <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the valeu to check.</typeparam>
        /// <param name="arg">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        /// <param name="value">Expected less value.</param>
        [DebuggerHidden]
        public static void AssertGreaterThanEqual<T>(T arg, string argName, T value)
            where T : struct, IComparable
        {
            // Inclusive: a value equal to the bound passes.
            if (arg.CompareTo(value) < 0)
                Throw(new ArgumentOutOfRangeException(argName));
        }
        #endregion

        #region AssertLessThan
        /// <summary>
        /// Checks that specified argument is less than specified
        /// value otherwise throws exception <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the valeu to check.</typeparam>
        /// <param name="arg">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        /// <param name="value">Expected less value.</param>
        [DebuggerHidden]
        public static void AssertLessThan<T>(this T arg, string argName, T value)
            where T : struct, IComparable
        {
            // Strict: a value equal to the bound fails.
            if (false == (arg.CompareTo(value) < 0))
                Throw(new ArgumentOutOfRangeException(argName));
        }
        #endregion

        #region AssertLessThanEqual
        /// <summary>
        /// Checks that specified argument is less than or equal to specified
        /// value otherwise throws exception <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the valeu to check.</typeparam>
        /// <param name="arg">Value to check.</param>
        /// <param name="argName">Argument name.</param>
        /// <param name="value">Expected less value.</param>
        [DebuggerHidden]
        public static void AssertLessThanEqual<T>(T arg, string argName, T value)
            where T : struct, IComparable
        {
            // Inclusive: a value equal to the bound passes.
            if (arg.CompareTo(value) > 0)
                Throw(new ArgumentOutOfRangeException(argName));
        }
        #endregion
        #endregion

        #region Private methods
        /// <summary>
        /// Every assert except AssertEnum funnels through here so an attached debugger stops before
        /// the exception unwinds; DebuggerHidden keeps that stop out of this frame.
        /// </summary>
        [DebuggerHidden]
        private static void Throw(Exception ex)
        {
            if (Debugger.IsAttached)
                Debugger.Break();
            throw ex;
        }
        #endregion
    }
}
