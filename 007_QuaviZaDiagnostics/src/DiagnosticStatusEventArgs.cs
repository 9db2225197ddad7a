/*
 * Event payload that reports progress as remaining and total job counts, both fixed at
 * construction. The constructor takes remaining before total.
 */
using System;

namespace QuaviZa.Diagnostics
{
	public class DiagnosticStatusEventArgs : EventArgs
	{
		private int _totalJobs;
		private int _remainingJobs;

		public DiagnosticStatusEventArgs(int remainingJobs, int totalJobs)
		{
			RemainingJobs = remainingJobs;
			TotalJobs = totalJobs;
		}

		public int TotalJobs
		{
			get => _totalJobs;
			private set => _totalJobs = value;
		}

		public int RemainingJobs
		{
			get => _remainingJobs;
			private set => _remainingJobs = value;
		}
	}
}
