using System;

namespace Renvetec.Threading
{
	/// <summary>
	/// Holds an IChangeable in update mode for the life of a using block: BeginUpdate when taken,
	/// EndUpdate when disposed, so the changes made inside raise one Changed.
	/// </summary>
	public sealed class ChangeLock : IDisposable
	{
		private IChangeable _changeable;

		public ChangeLock(IChangeable changeable)
		{
			_changeable = changeable;
			_changeable.BeginUpdate();
		}

		public void Dispose()
		{
			var changeable = _changeable;
			_changeable = null;
			if (changeable != null) changeable.EndUpdate();
		}
	}
}
