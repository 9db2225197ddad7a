/*
 * Lets a thread block until the root device reports that a request on one path has started,
 * completed, or completed successfully. Handlers attached in the constructor set flags under
 * SyncRoot and pulse it, and the Wait methods test those flags under the same lock. The flags are
 * never reset. Create the helper before the request is made so no event is missed, and dispose it
 * afterwards to detach the handlers.
 */
using System;
using Renvetec.Threading;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
    public class SoftwareUpdateHelper : IDisposable
    {
        private readonly object SyncRoot = new object();

        public SoftwareUpdateHelper(IRootDevice device, string path)
        {
            RequestStarted = false;
            RequestComplete = false;
            RequestSuccessful = false;

            RootDevice = device;

            // Adds a leading slash so the exact comparison with event URIs can match: "ppm"
            // becomes "/ppm".
            if (path.StartsWith("/"))
                PpmPath = path;
            else
                PpmPath = "/" + path;

            // register request handler
            RootDevice.RequestStarted += new RequestStartedHandler(OnRequestStarted);
            RootDevice.RequestComplete += new RequestCompleteHandler(OnRequestComplete);
        }

        public void WaitForRequestStart()
        {
            lock (SyncRoot)
            {
                ThreadHelper.ConditionalWait(SyncRoot, new WaitConditionMethod(IsRequestStarted));
            }
        }

        public bool WaitForRequestStart(TimeSpan timeout)
        {
            lock (SyncRoot)
            {
                return ThreadHelper.ConditionalWait(SyncRoot, new WaitConditionMethod(IsRequestStarted), timeout);
            }
        }

        public void WaitForRequestComplete()
        {
            lock (SyncRoot)
            {
                ThreadHelper.ConditionalWait(SyncRoot, new WaitConditionMethod(IsRequestComplete));
            }
        }

        public bool WaitForRequestComplete(TimeSpan timeout)
        {
            lock (SyncRoot)
            {
                return ThreadHelper.ConditionalWait(SyncRoot, new WaitConditionMethod(IsRequestComplete), timeout);
            }
        }

        /// <summary>
        /// A request that completes with success false never satisfies this condition, so the call
        /// waits out the full timeout.
        /// </summary>
        public bool WaitForSuccessfulRequest(TimeSpan timeout)
        {
            lock (SyncRoot)
            {
                return ThreadHelper.ConditionalWait(SyncRoot, new WaitConditionMethod(IsRequestSuccessful), timeout);
            }
        }

        protected bool IsRequestStarted()
        {
            return RequestStarted;
        }

        protected bool IsRequestComplete()
        {
            return RequestComplete;
        }

        protected bool IsRequestSuccessful()
        {
            return RequestComplete && RequestSuccessful;
        }

        protected virtual void OnRequestStarted(string action, string uri)
        {
            lock (SyncRoot)
            {
                // Events for other paths are ignored; the match is an exact string comparison.
                if (PpmPath != uri)
                    return;

                RequestStarted = true;

                // Pulse wakes only one thread waiting on SyncRoot.
                System.Threading.Monitor.Pulse(SyncRoot);
            }
        }

        protected virtual void OnRequestComplete(string action, string uri, int responseCode, bool success)
        {
            lock (SyncRoot)
            {
                if (PpmPath != uri)
                    return;

                RequestComplete = true;
                // Both flags are set under the lock, so IsRequestSuccessful never sees completion
                // without its outcome.
                RequestSuccessful = success;

                System.Threading.Monitor.Pulse(SyncRoot);
            }
        }

        public IRootDevice RootDevice { get; private set; }

        public string PpmPath { get; set; }

        public bool RequestStarted { get; protected set; }
        public bool RequestComplete { get; protected set; }
        public bool RequestSuccessful { get; protected set; }

        public void Dispose()
        {
            if (RootDevice == null)
                return;

            // Removing a newly created delegate works because delegates compare equal when their
            // target and method match.
            RootDevice.RequestStarted -= new RequestStartedHandler(OnRequestStarted);
            RootDevice.RequestComplete -= new RequestCompleteHandler(OnRequestComplete);
        }
    }
}
