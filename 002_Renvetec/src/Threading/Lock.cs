/*
 * Declares threading contracts: a boolean condition delegate, a named job pool exposing its jobs,
 * counts, a maximum number of concurrent jobs and an idle timeout, the states a job moves through,
 * read and write lock kinds, and a disposable lock object.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Renvetec.Threading
{
    public delegate Boolean WaitConditionMethod();

    public interface ICustomThreadPool : IDisposable
    {
        Job[] Jobs { get; }
        Int32 JobCount { get; }
        Int32 JobsRunning { get; }
        Int32 MaxConcurrentJobs { get; set; }
        TimeSpan IdleTimeout { get; set; }
        String Name { get; set; }
        
        void Queue(Job job);
        void CancelAll();
        void WaitForJobs();
        void WaitForCurrentJobs();

        // Events
        event EventHandler JobComplete;
    }

    /// <summary>
    /// None is zero, so a default JobState reads as None.
    /// </summary>
    public enum JobState
    {
        None = 0,
        Pending,
        InProgress,
        Cancelled,
        Successful,
        Failed
    }

    public enum LockType
    { 
        Read,
        Write
    }
    
    public interface ILockObject : IDisposable
    {
        void Lock();
        void Unlock();
    }
}
