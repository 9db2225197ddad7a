/*
 * Tasks wait in a linked list that serves as the lock, and RunPending moves them onto thread-pool
 * work items. RunPending runs after each enqueue, each limit change and each completion.
 * WaitForJobs sleeps on the same lock's Monitor and is woken by the pulses sent on completion and
 * on CancelPending.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvetec.Threading
{
	/// <summary>
	/// Runs queued tasks on the thread pool, at most MaximumConcurrencyLevel at a time, in the
	/// order they were queued.
	/// </summary>
	public class CustomTaskScheduler : TaskScheduler
	{
		private readonly LinkedList<Task> _pending = new LinkedList<Task>();
		private int _maximumConcurrencyLevel;
		/// <summary>
		/// Work items handed to the pool and not yet finished; it rises before the item is queued,
		/// so RunPending never starts more than the limit.
		/// </summary>
		private int _executing;

		public CustomTaskScheduler(int maximumConcurrencyLevel)
		{
			_maximumConcurrencyLevel = maximumConcurrencyLevel;
		}

		public override int MaximumConcurrencyLevel
		{
			get { return _maximumConcurrencyLevel; }
		}

		public void SetMaximumConcurrencyLevel(int value)
		{
			// Lowering the limit stops nothing already running; it only holds back new starts
			// until _executing falls below it.
			lock (_pending) _maximumConcurrencyLevel = value;
			RunPending();
		}

		public int PendingTaskCount
		{
			get { lock (_pending) return _pending.Count; }
		}

		public int TasksExecuting
		{
			get { lock (_pending) return _executing; }
		}

		public int TaskCount
		{
			get { lock (_pending) return _pending.Count + _executing; }
		}

		public void WaitForJobs()
		{
			lock (_pending)
				while (_pending.Count > 0 || _executing > 0)
					Monitor.Wait(_pending);
		}

		/// <summary>
		/// Drops the tasks not started yet; they never run.
		/// </summary>
		public void CancelPending()
		{
			lock (_pending)
			{
				_pending.Clear();
				Monitor.PulseAll(_pending);
			}
		}

		protected override void QueueTask(Task task)
		{
			lock (_pending) _pending.AddLast(task);
			RunPending();
		}

		/// <summary>
		/// Returning false means no task is run inline, so every task passes through the queue and
		/// the limit.
		/// </summary>
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			return false;
		}

		protected override bool TryDequeue(Task task)
		{
			lock (_pending) return _pending.Remove(task);
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			lock (_pending) return _pending.ToArray();
		}

		private void RunPending()
		{
			lock (_pending)
			{
				while (_executing < _maximumConcurrencyLevel && _pending.Count > 0)
				{
					var task = _pending.First.Value;
					_pending.RemoveFirst();
					_executing++;
					ThreadPool.QueueUserWorkItem(state =>
					{
						TryExecuteTask(task);
						lock (_pending)
						{
							_executing--;
							Monitor.PulseAll(_pending);
						}
						// Each completion frees a slot, so the next pending task is started from
						// here.
						RunPending();
					});
				}
			}
		}
	}
}
