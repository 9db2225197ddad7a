/*
 * Builds SSDP instances and exposes incoming SSDP responses as an observable. Subscribing starts
 * listening on the port, and disposing the subscription stops, detaches and disposes the listener.
 */
#region

using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Renvetec.Net;

#endregion

namespace Renvetec.UPnP
{
    public class SsdpProvider : ISsdpProvider
    {
        private readonly INetworkInfo _networkInfo;

        public SsdpProvider(INetworkInfo networkInfo)
        {
            _networkInfo = networkInfo;
        }

        public SSDP CreateSsdp(int receivingThreads = 5, short ttl = 4)
        {
            return new SSDP(_networkInfo, ttl, receivingThreads);
        }

        public IObservable<SSDPResponseEventArgs> StartListening(int receivingThreads = 5, short ttl = 4, int port = 1900)
        {
            // Created once per StartListening call, outside Observable.Create, so every
            // subscription to the returned observable uses this same instance.
            var ssdp = CreateSsdp(receivingThreads, ttl);
            return Observable.Create<SSDPResponseEventArgs>(observer =>
            {
                // The handler is attached before listening starts, so responses arriving
                // immediately still reach the observer.
                var stream =
                    Observable.FromEventPattern<SSDPResponseEventArgs>(handler => ssdp.SSDPResponse += handler,
                                                                       handler => ssdp.SSDPResponse -= handler)
                              .Select(x => x.EventArgs)
                              .Subscribe(observer);
                ssdp.StartListening(port);
                return Disposable.Create(() =>
                {
                    ssdp.StopListening();
                    stream.Dispose();
                    ssdp.Dispose();
                });
            });
        }
    }
}
