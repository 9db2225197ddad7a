using System;
using System.Reflection;
using System.Threading;
using Renvetec.Core;

namespace Renvetec.Threading
{
	/// <summary>
	/// A delegate and its arguments run once, on a thread of its own (Start), on the thread pool
	/// (Queue) or by a JobQueue. An exception thrown by the delegate is kept in Exception.
	/// Cancel interrupts a running job; a job still waiting to run is not run at all.
	/// </summary>
	public class Job
	{
		private readonly Delegate _method;
		private readonly ManualResetEvent _done = new ManualResetEvent(false);
		private Thread _thread;

		public Job(Delegate method, params object[] arguments)
		{
			ArgHelper.AssertNotNull(method, "method");
			_method = method;
			Arguments = arguments ?? new object[0];
			Name = method.Method.Name;
		}

		public static Job Create(Delegate method, params object[] arguments)
		{
			return new Job(method, arguments);
		}

		public static implicit operator Job(ThreadStart method)
		{
			return new Job(method);
		}

		public string Name { get; set; }
		public object[] Arguments { get; private set; }
		public JobState State { get; private set; }
		public Exception Exception { get; private set; }

		public bool IsComplete
		{
			get { return State == JobState.Cancelled || State == JobState.Successful || State == JobState.Failed; }
		}

		public void Start()
		{
			State = JobState.Pending;
			_thread = new Thread(Run) { Name = Name, IsBackground = true };
			_thread.Start();
		}

		public void Queue()
		{
			State = JobState.Pending;
			ThreadPool.QueueUserWorkItem(state => Run());
		}

		public void Cancel()
		{
			lock (_done)
			{
				if (IsComplete) return;
				if (State == JobState.InProgress && _thread != null && _thread != Thread.CurrentThread)
				{
					// Interrupted once; the thread is then no longer this job's.
					_thread.Interrupt();
					_thread = null;
					return;
				}
				if (State != JobState.InProgress) Finish(JobState.Cancelled);
			}
		}

		public void Wait()
		{
			_done.WaitOne();
		}

		public bool Wait(int millisecondsTimeout)
		{
			return _done.WaitOne(millisecondsTimeout);
		}

		public bool Wait(TimeSpan timeout)
		{
			return _done.WaitOne(timeout);
		}

		internal void Run()
		{
			lock (_done)
			{
				if (IsComplete) return;
				State = JobState.InProgress;
				_thread = Thread.CurrentThread;
			}
			var state = JobState.Successful;
			try
			{
				// A WaitCallback gets its state argument even when none was given.
				var args = Arguments.Length == 0 && _method.Method.GetParameters().Length == 1 ? new object[] { null } : Arguments;
				_method.DynamicInvoke(args);
			}
			catch (TargetInvocationException ex) when (ex.InnerException is ThreadInterruptedException)
			{
				state = JobState.Cancelled;
			}
			catch (TargetInvocationException ex)
			{
				Exception = ex.InnerException;
				state = JobState.Failed;
			}
			catch (ThreadInterruptedException)
			{
				state = JobState.Cancelled;
			}
			catch (Exception ex)
			{
				Exception = ex;
				state = JobState.Failed;
			}
			while (true)
			{
				try
				{
					// A cancel that came as the delegate returned still interrupts this wait.
					lock (_done)
					{
						_thread = null;
						Finish(state);
					}
					Thread.Sleep(0);
					return;
				}
				catch (ThreadInterruptedException)
				{
					if (IsComplete) return;
				}
			}
		}

		private void Finish(JobState state)
		{
			State = state;
			_done.Set();
		}
	}
}
