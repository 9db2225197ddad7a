namespace UtilitiesBase
{
	/// <summary>
	/// Event data carrying one value, e.g. the log entry of <see cref="IUpdateAgent.UpdateInfo"/>.
	/// </summary>
	public class EventArgs<T> : System.EventArgs
	{
		public EventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; private set; }
	}
}
