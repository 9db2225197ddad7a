using System.Runtime.CompilerServices;

// The tests reach Service.GetStateVariable and RootDevice.StartDevice(IPEndPoint), which are internal.
[assembly: InternalsVisibleTo("Renvetec.UPnP.Tests")]
