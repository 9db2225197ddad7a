using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Renvetec.Threading
{
	/// <summary>
	/// Runs jobs in the order they are added, at most MaxConcurrentJobs at a time, each on a
	/// worker thread of its own that ends when the queue runs dry. JobComplete is raised for every
	/// job that ran (the sender is the Job), JobError also for each one that threw.
	/// </summary>
	public class JobQueue : IDisposable
	{
		private readonly Queue<Job> _pending = new Queue<Job>();
		private readonly List<Job> _running = new List<Job>();
		private readonly string _name;
		private readonly bool _isBackground;
		private int _maxConcurrentJobs;
		private int _workers;
		private bool _disposed;

		public JobQueue(string name, int maxConcurrentJobs, bool isBackground)
		{
			_name = name;
			_maxConcurrentJobs = Math.Max(1, maxConcurrentJobs);
			_isBackground = isBackground;
		}

		public event EventHandler JobComplete;
		public event EventHandler JobError;

		public int JobCount
		{
			get { lock (_pending) return _pending.Count + _running.Count; }
		}

		public int MaxConcurrentJobs
		{
			get { return _maxConcurrentJobs; }
			set
			{
				lock (_pending) _maxConcurrentJobs = Math.Max(1, value);
				StartWorkers();
			}
		}

		public void AddJob(WaitCallback method)
		{
			AddJob(new Job(method));
		}

		public void AddJob(Job job)
		{
			lock (_pending)
			{
				if (_disposed) throw new ObjectDisposedException(_name);
				_pending.Enqueue(job);
			}
			StartWorkers();
		}

		/// <summary>
		/// Drops the jobs not started yet and interrupts the running ones.
		/// </summary>
		public void CancelAll()
		{
			Job[] jobs;
			lock (_pending)
			{
				jobs = _pending.Concat(_running).ToArray();
				_pending.Clear();
				Monitor.PulseAll(_pending);
			}
			foreach (var job in jobs) job.Cancel();
		}

		/// <summary>
		/// Blocks until every job added so far, and any added meanwhile, has finished.
		/// </summary>
		public void WaitForJobs()
		{
			lock (_pending)
				while (_pending.Count > 0 || _running.Count > 0)
					Monitor.Wait(_pending);
		}

		public void Dispose()
		{
			lock (_pending) _disposed = true;
			CancelAll();
		}

		private void StartWorkers()
		{
			lock (_pending)
			{
				while (_workers < _maxConcurrentJobs && _workers < _pending.Count + _running.Count)
				{
					_workers++;
					new Thread(RunWorker) { Name = _name, IsBackground = _isBackground }.Start();
				}
			}
		}

		private void RunWorker()
		{
			while (true)
			{
				Job job;
				lock (_pending)
				{
					if (_pending.Count == 0 || _running.Count >= _maxConcurrentJobs)
					{
						_workers--;
						Monitor.PulseAll(_pending);
						return;
					}
					job = _pending.Dequeue();
					_running.Add(job);
				}
				job.Run();
				if (job.State != JobState.Cancelled)
				{
					if (job.Exception != null) Raise(JobError, job);
					Raise(JobComplete, job);
				}
				lock (_pending)
				{
					_running.Remove(job);
					Monitor.PulseAll(_pending);
				}
			}
		}

		private static void Raise(EventHandler handler, Job job)
		{
			if (handler != null) handler(job, EventArgs.Empty);
		}
	}
}
