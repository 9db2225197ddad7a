/*
 * Builds UPnP model objects: empty devices, roots, icons and services, or a whole IRoot parsed
 * from a description given as a url, stream, XML reader or string. Each parse overload takes the
 * description url, and readScpd defaults to false. CreateServerRootDevice builds a local
 * IRootDevice.
 */
namespace Renvetec.UPnP
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using System.Xml;
    using Renvetec.Net;

    public interface IUpnpFactory
    {
        IDevice NewDevice();

        IRoot NewRoot();

        IIcon NewIcon();

        IService NewService();

        IRoot FromDescription(Uri url, int timeout = 2000, bool readScpd = false);

        IRoot FromDescription(Stream strm, Uri url, bool readScpd = false);

        IRoot FromDescription(XmlTextReader reader, Uri url, bool readScpd = false);

        IRoot FromDescriptionXml(string xml, Uri url, bool readScpd = false);

        Task<IRoot> FromDescriptionAsync(Uri url, int timeout = 2000, bool readScpd = false);

        IRootDevice CreateServerRootDevice(INetworkInfo networkInfo, string rootFolder, string friendlyName, string udn);
    }
}
