using System;
using System.Reflection;

namespace Renvetec.Core
{
	/// <summary>
	/// An EventHandler that holds its target weakly: once the target is collected, the next event
	/// unsubscribes it through the given callback instead of keeping the target alive.
	/// </summary>
	public class WeakEventHandler : IWeakDelegate
	{
		private readonly Action<EventHandler> _unregister;
		private EventHandler _handler;

		public WeakEventHandler(EventHandler handler, Action<EventHandler> unregister)
		{
			Type = handler.Method.DeclaringType;
			Method = handler.Method;
			Reference = new WeakReference(handler.Target);
			_unregister = unregister;
		}

		public Type Type { get; private set; }
		public MethodInfo Method { get; private set; }
		public WeakReference Reference { get; private set; }

		public bool CheckDelegate()
		{
			return Method.IsStatic || Reference.IsAlive;
		}

		public static implicit operator EventHandler(WeakEventHandler weak)
		{
			return weak._handler ?? (weak._handler = weak.Invoke);
		}

		private void Invoke(object sender, EventArgs e)
		{
			var target = Reference.Target;
			if (!Method.IsStatic && target == null)
			{
				if (_unregister != null) _unregister(this);
				return;
			}
			Method.Invoke(target, new[] { sender, e });
		}
	}
}
