/*
 * Creates SSDP objects or a listening response stream, by default with 5 receiving threads, ttl 4
 * and port 1900.
 */
using System;
using Renvetec.Net;

namespace Renvetec.UPnP
{
    public interface ISsdpProvider
    {
        SSDP CreateSsdp(int receivingThreads = 5, short ttl = 4);

        IObservable<SSDPResponseEventArgs> StartListening(int receivingThreads = 5, short ttl = 4, int port = 1900);
    }
}
