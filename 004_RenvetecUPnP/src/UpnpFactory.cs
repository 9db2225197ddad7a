/*
 * Creates UPnP model objects and builds a Root from a device description. The FromDescription
 * overloads form a chain: a URL is fetched over HTTP, its stream is wrapped in an XmlTextReader,
 * and the reader is parsed into a new Root. That Root is stamped with the URL, marked online and
 * optionally made to read every service description. Failures of the kinds each stage catches are
 * logged and turned into a null result.
 */
#region

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using Renvetec.Net;
using Renvetec.Core;
using static Renvetec.Core.Xml;

#endregion

namespace Renvetec.UPnP
{
    public class UpnpFactory : IUpnpFactory
    {
        public IRoot NewRoot()
        {
            return new Root(this);
        }

        public virtual IDevice NewDevice()
        {
            return new Device(this);
        }

        public virtual IRoot FromDescription(Uri url, int timeout = 2000, bool readScpd = false)
        {
            // A null URL yields null without any request. Only WebException is caught here; XML
            // and I/O errors are handled by the stream overload.
            if (url == null) return null;
            try
            {
                using (var response = Net.Http.GetResponse(url, timeout))
                using (var strm = response.GetResponseStream())
                {
                    return FromDescription(strm, url, readScpd);
                }
            }
            catch (WebException ex)
            {
                // Any error response is disposed, and the failure is only logged.
                using (var webResponse = (HttpWebResponse)ex.Response)
                {
                    ErrorLog.WriteDebug($"Failed to load device description from {url}.", ex);
                    return null;
                }
            }
        }

        public virtual IRoot FromDescription(Stream strm, Uri url, bool readScpd)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(strm);
                // With no resolver, the reader does not fetch external DTDs or entities named in
                // the description.
                reader.XmlResolver = null;
                return FromDescription(reader, url, readScpd);
            }
            catch (IOException ex)
            {
                ErrorLog.WriteDebug("Failed to load device description from stream.", ex);
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteDebug("Failed to load device description from stream.", ex);
            }
            finally
            {
                // The reader is closed here on success and failure alike.
                if (reader != null) reader.Close();
            }
            return null;
        }

        public virtual IRoot FromDescription(XmlTextReader reader, Uri url, bool readScpd = false)
        {
            if (reader == null) return null;
            // Set again because this overload can be called directly with a caller's own reader.
            reader.XmlResolver = null;
            var root = NewRoot();
            root.ReadXml(reader);
            root.DeviceDescriptionUrl = url;
            // A parse that completes without an exception is taken to mean the device is online.
            root.IsOnline = true;
            // With readScpd, each service's description is read now across the device tree, so
            // this call can make further network requests.
            if (readScpd) root.ReadServiceDescriptions();
            return root;
        }

        public virtual IRoot FromDescriptionXml(string xml, Uri ddfUrl, bool readScpd = false)
        {
            try
            {
                using (XmlStringReader reader = new XmlStringReader(xml))
                {
                    return FromDescription(reader, ddfUrl, readScpd);
                }
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteDebug("Failed to load device description from Xml string.", ex);
            }
            return null;
        }

        public virtual async Task<IRoot> FromDescriptionAsync(Uri url, int timeout = 2000, bool readScpd = false)
        {
            if (url == null) return null;
            try
            {
                // HttpClient signals an elapsed timeout as a TaskCanceledException, which is why
                // that case is caught separately below.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
                using (var strm = await http.GetStreamAsync(url))
                {
                    return FromDescription(strm, url, readScpd);
                }
            }
            catch (TaskCanceledException)
            {
                ErrorLog.WriteDebug("Failed to load device description from {0}.", url);
                return null;
            }
            catch (HttpRequestException ex)
            {
                ErrorLog.WriteDebug($"Failed to load device description from {url}.", ex);
                return null;
            }
            catch (WebException ex)
            {
                using (var webResponse = (HttpWebResponse)ex.Response)
                {
                    ErrorLog.WriteDebug($"Failed to load device description from {url}.", ex);
                    return null;
                }
            }
        }

        public IRootDevice CreateServerRootDevice(INetworkInfo networkInfo, string rootFolder, string friendlyName, string udn)
        {
            return new RootDevice(networkInfo, rootFolder, friendlyName, udn);
        }

        public IIcon NewIcon()
        {
            return new Icon();
        }

        public IService NewService()
        {
            return new Service();
        }
    }
}
