using System;

namespace Renvetec.Core
{
	/// <summary>
	/// What an Option delegate gives: a value, or none.
	/// </summary>
	public struct OptionResult<T>
	{
		public OptionResult(T value)
		{
			Value = value;
			IsSome = true;
		}

		public T Value { get; private set; }
		public bool IsSome { get; private set; }
	}

	/// <summary>
	/// What a Try delegate gives: a value, or the exception that stopped it.
	/// </summary>
	public struct TryResult<T>
	{
		public TryResult(T value)
		{
			Value = value;
			Exception = null;
		}

		public TryResult(Exception exception)
		{
			Value = default(T);
			Exception = exception;
		}

		public T Value { get; private set; }
		public Exception Exception { get; private set; }
	}
}
