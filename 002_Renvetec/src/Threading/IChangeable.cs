using System;
using System.Reactive;

namespace Renvetec.Threading
{
	/// <summary>
	/// Groups edits between BeginUpdate and EndUpdate and raises change events.
	/// </summary>
	public interface IChangeable
	{
		Boolean IsUpdating { get; }
		Boolean HasChanges { get; set; }
		
		void BeginUpdate();
		void EndUpdate();
		void CancelUpdate();
        
        ChangeLock GetLock();
        
		event EventHandler Changed;
		
		//NOTE: Allows us to more quickly bind to OnNext rather than subscribing then assigning to OnNext
		IObservable<EventPattern<Object>> OnChange { get; }
	}
}
