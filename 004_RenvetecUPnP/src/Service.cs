using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;

using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.UPnP;

namespace Renvetec.UPnP
{
    /// <summary>
    /// One service of a device. Action templates live in _actions and are handed out only as
    /// clones, extended properties live in _properties, and the relative URLs are turned into
    /// absolute ones against Root.UrlBase.
    /// </summary>
    internal class Service : IService, IXmlSerializable
    {
        #region private members
        /// <summary>
        /// One client serves the synchronous calls. Action, Namespace and URI are reassigned before
        /// each request, so each call depends on the values it set just before invoking.
        /// </summary>
        private readonly GenericSoapClient _client = new GenericSoapClient();
        /// <summary>Available actions.</summary>
        private readonly ArrayList _actions;

        /// <summary>Hashtable of extended properties.</summary>
        private readonly Hashtable _properties = new Hashtable();

        /// <summary>Service type URN.</summary>
        private string _serviceType;

        /// <summary>Service id.</summary>
        private string _serviceId;

        /// <summary>Service description file relative URL.</summary>
        private string _relativeServiceDescriptionUrl;

        /// <summary>Service control file relative URL.</summary>
        private string _relativeControlUrl;

        /// <summary>Service event subscription file relative URL.</summary>
        private string _relativeEventSubUrl;

        /// <summary>
        /// Initializes a new instance of the Service class. 
        /// </summary>
        public Service()
            : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
        {
        }

        public Service(string serviceType, string serviceId, string serviceDescriptionURL, string controlURL, string eventSubURL)
        {
            ServiceType = serviceType;
            ServiceId = serviceId;
            RelativeServiceDescriptionURL = serviceDescriptionURL;
            RelativeControlURL = controlURL;
            RelativeEventSubURL = eventSubURL;
            _actions = new ArrayList();
        }

        #endregion

        #region XML handling

        public void WriteServiceInfo(XmlTextWriter writer)
        {
            writer.WriteStartElement("service");
            // The attribute is written only when the service is disabled. ReadServiceInfo treats a
            // missing attribute as enabled, so the round trip keeps the flag.
            if (Disabled) writer.WriteAttributeString("disabled", "true");
            writer.WriteElementString("serviceType", ServiceType);
            writer.WriteElementString("serviceId", ServiceId);
            writer.WriteElementString("SCPDURL", RelativeServiceDescriptionURL);
            writer.WriteElementString("controlURL", RelativeControlURL);
            writer.WriteElementString("eventSubURL", RelativeEventSubURL);
            // Extended properties become child elements named after their keys. Each key must be a
            // valid XML element name, or the writer throws.
            foreach (string prop in _properties.Keys)
                writer.WriteElementString(prop, (string)_properties[prop]);
            writer.WriteEndElement();
        }

        //<service disabled="true">
        //<serviceType>x</serviceType>
        //</service>
        public void ReadServiceInfo(XmlTextReader reader)
        {
            ArgHelper.AssertNotNull(reader, "reader");
            // The reader must be positioned on the service start tag. Its attributes are read
            // before the loop moves past it.
            ArgHelper.AssertEquals(reader.LocalName, "service", "reader.LocalName");

            // Without attributes the flag is reset. Any value other than exactly "true" also
            // counts as enabled.
            if (reader.HasAttributes == false)
                Disabled = false;
            else
                Disabled = reader.GetAttribute("disabled") == "true";

            // This is a do/while so the current service start tag is handled before the first
            // Read.
            do
            {
                switch (reader.LocalName)
                {
                    case "service":

                        // This ends at an empty service element or at its closing tag. The opening
                        // tag just falls through to the next Read.
                        if (reader.IsEmptyElement || reader.NodeType == XmlNodeType.EndElement)
                            return;
                        break;
                    case "serviceType":
                        ServiceType = reader.ReadString();
                        break;
                    case "serviceId":
                        ServiceId = reader.ReadString();
                        break;
                    case "SCPDURL":
                        RelativeServiceDescriptionURL = reader.ReadString();
                        break;
                    case "controlURL":
                        RelativeControlURL = reader.ReadString();
                        break;
                    case "eventSubURL":
                        RelativeEventSubURL = reader.ReadString();
                        break;
                    // Whitespace nodes between tags have an empty LocalName.
                    case "": // handles whitespace between tags
                        break;
                    default:
                        // Any other element is kept as an extended property. WriteServiceInfo
                        // writes it back, so unknown elements survive a save and load.
                        SetPropertyValue(reader.LocalName, reader.ReadString());
                        break;
                }
            } while (reader.Read());
        }

        /// <summary>Download service description from device.</summary>
        public void ReadServiceDescription()
        {
            HttpWebResponse response = null;
            XmlTextReader reader = null;

            // A failed download, malformed XML or an unusable URL leaves the existing action list
            // unchanged and raises nothing to the caller.
            try
            {
                // try to download service description
                try
                {
                    response = Net.Http.GetResponse(ServiceDescriptionURL);
                }
                catch (WebException wex)
                {
                    // The error response is kept only so the finally block closes it. No
                    // description is parsed from it.
                    response = (HttpWebResponse)wex.Response;
                    return;
                }

                // could not download service description...
                if (response == null)
                    return;
                using (Stream stream = response.GetResponseStream())
                {
                    reader = new XmlTextReader(stream);
                    // Without a resolver the reader does not fetch external DTDs or entities named
                    // in the device's XML.
                    reader.XmlResolver = null;
                    ReadXmlDescription(reader);
                }
            }
            catch (XmlException)
            {
            }
            catch (UriFormatException)
            {
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Device description parsing/deserialization happens here.
        /// </summary>
        /// <param name="reader">XML reader, which contains UPnP description.</param>
        private void ReadXmlDescription(XmlTextReader reader)
        {
            while (reader.LocalName != "actionList" && reader.Read()) ;
            // A description without an actionList leaves the current actions untouched.
            if (reader.LocalName != "actionList")
                return;
            {
                IAction action;
                do
                {
                    if (reader.LocalName == "action")
                    {
                        action = Action.CreateFromXml(this, reader);
                        lock (_actions.SyncRoot)
                        {
                            // An action with the same name replaces the old one. Reading the
                            // description again therefore never duplicates entries.
                            RemoveAction(action.Name);
                            _actions.Add(action);
                        }
                    }
                    if (reader.LocalName != "actionList")
                        continue;
                    // Reading stops at the closing actionList tag or at an empty actionList
                    // element.
                    if (reader.IsEmptyElement || reader.NodeType == XmlNodeType.EndElement)
                        break;
                } while (reader.Read());
            }
        }

        #endregion

        #region IService Members

        /// <summary>Finds an action by name.</summary>
        private IAction GetActionInternal(string actionName)
        {
            // This is a linear search that returns the first name match, or null. Every caller
            // shown holds _actions.SyncRoot around it.
            foreach (IAction action in _actions)
                if (action.Name == actionName)
                    return action;
            return null;
        }

        /// <summary>Adds new action.</summary>
        /// <remarks>
        /// If action with given name already exists a copy of it is returned (works a little bit like Get-set).
        /// </remarks>
        public IAction AddAction(string actionName)
        {
            IAction action;

            lock (_actions.SyncRoot)
            {
                action = GetActionInternal(actionName);
                if (action == null)
                {
                    action = new Action(this, actionName);
                    _actions.Add(action);
                }

                // Callers get a clone, so argument values they set never change the stored
                // template. Credentials are taken from the root on every call, so changes there
                // reach new clones.
                action = (IAction)action.Clone();
                action.Credentials = Root.Try(d => d.Credentials);
            }

            return action;
        }

        /// <summary>Removes action.</summary>
        public void RemoveAction(string actionName)
        {
            IAction action;
            lock (_actions.SyncRoot)
            {
                action = GetActionInternal(actionName);
                // An unknown name gives null here, and ArrayList.Remove(null) then does nothing.
                _actions.Remove(action);
            }
        }

        /// <summary>Gets action.</summary>
        public IAction GetAction(string actionName)
        {
            IAction action;

            lock (_actions.SyncRoot)
            {
                action = GetActionInternal(actionName);

                if (action != null)
                {
                    action = (IAction)action.Clone();
                    action.Credentials = Root.Try(d => d.Credentials);
                }
            }

            return action;
        }

        /// <summary>Checks if this named property has value.</summary>
        /// <remarks>Extended, non-standard properties are used to keep info when
        /// loading devices from persistent storage, which don't follow standard service XML
        /// schema regarding values. Can actually be used to store different info.</remarks>
        public bool HasProperty(string prop)
        {
            return _properties.ContainsKey(prop);
        }

        /// <summary>Removes named non-standart property.</summary>
        /// <remarks>Extended properties are used to keep non-standard info
        /// when loading service and state variables from persistent
        /// storage. Can actually be used to store info.</remarks>
        public void RemoveProperty(string prop)
        {
            _properties.Remove(prop);
        }

        /// <summary>Sets extended property value.</summary>
        /// <remarks>Extended properties are used to keep non-standard info
        /// when loading device from persistent storage. Actually can be used
        /// to store any data..</remarks>
        public void SetPropertyValue(string prop, string value)
        {
            // string.Intern rejects null, so a null name or value throws here. Null or empty
            // values are otherwise stored as string.Empty.
            prop = string.Intern(prop);
            value = string.Intern(value);
            if (string.IsNullOrEmpty(value))
                _properties[prop] = string.Empty;
            else
                _properties[prop] = value;
        }

        /// <summary>Gets extended property value.</summary>
        public string GetPropertyValue(string prop)
        {
            // A missing key and an empty value both return string.Empty. Use HasProperty to tell
            // them apart.
            string val = (string)_properties[prop];
            if (string.IsNullOrEmpty(val))
                return string.Empty;
            else
                return val;
        }

        /// <summary>Gets available actions.</summary>
        public IAction[] Actions
        {
            get
            {
                IAction[] result = null;

                lock (_actions.SyncRoot)
                {
                    // The snapshot is taken under the lock and cloned outside it. The returned
                    // array is independent of the list.
                    result = _actions.Cast<IAction>().ToArray();
                }

                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = (IAction)result[i].Clone();
                }

                return result;
            }
        }

        /// <summary>Gets number of available actions.</summary>
        public int ActionCount
        {
            get
            {
                lock (_actions.SyncRoot)
                {
                    return _actions.Count;
                }
            }
        }

        /// <summary>Gets/sets service type.</summary>
        public string ServiceType
        {
            get { return _serviceType; }
            // The setters intern their values, so null throws ArgumentNullException. The
            // parameterless constructor passes string.Empty for that reason.
            set { _serviceType = string.Intern(value); }
        }

        /// <summary>Gets/sets service id.</summary>
        public string ServiceId
        {
            get { return _serviceId; }
            set { _serviceId = string.Intern(value); }
        }

        /// <summary>Gets service description absolute URL.</summary>
        /// <remarks>Service description URL is created combining device's UrlBase 
        /// and ServiceDescriptionURL.</remarks>
        public Uri ServiceDescriptionURL
        {
            // A relative value resolves against UrlBase. With a UrlBase path of "/desc/",
            // "scpd.xml" becomes "/desc/scpd.xml", while "/ConnectionMgr.xml" replaces the path
            // entirely.
            get { return new Uri(Root.UrlBase, RelativeServiceDescriptionURL); }
        }

        /// <summary>Gets/sets service description relative URL.</summary>
        /// <remarks>Service description descriptionUrl is combined with
        /// device's UrlBase to form full ServiceDescriptionURL.</remarks>
        public string RelativeServiceDescriptionURL
        {
            get { return _relativeServiceDescriptionUrl; }
            set { _relativeServiceDescriptionUrl = string.Intern(value); }
        }

        /// <summary>Gets control absolute URL.</summary>
        public Uri ControlURL
        {
            get { return new Uri(Root.UrlBase, RelativeControlURL); }
        }

        /// <summary>Gets/sets control relative URL.</summary>
        public string RelativeControlURL
        {
            get { return _relativeControlUrl; }
            set { _relativeControlUrl = string.Intern(value); }
        }

        /// <summary>Gets event subscription absolute URL.</summary>
        public Uri EventSubURL
        {
            get { return new Uri(Root.UrlBase, RelativeEventSubURL); }
        }

        /// <summary>Gets/sets event subscription relative URL.</summary>
        public string RelativeEventSubURL
        {
            get { return _relativeEventSubUrl; }
            set { _relativeEventSubUrl = string.Intern(value); }
        }

        /// <summary>Gets associated device.</summary>
        public IDevice Device { get; set; }

        /// <summary>Gets associated root device. This is here for convenience.</summary>
        public IRoot Root
        {
            // Device must be set before Root, any absolute URL, AddAction, GetAction or the action
            // Invoke overloads are used.
            get { return Device.Root; }
        }

        /// <summary>Can be used to temporarily disable the service. For
        /// example to disable external control of a potentially malicious service.</summary>
        public bool Disabled { get; set; }

        /// <summary>Invokes a UPnP actionName.</summary>
        protected bool Invoke(string methodName, NameValueCollection inputArgs)
        {
            return Invoke(methodName, null, inputArgs);
        }

        /// <summary>Invoked an action with custom header arguments.</summary>
        protected bool Invoke(string methodName, NameValueCollection headerArgs, NameValueCollection inputArgs)
        {
            // An empty control URL returns false without sending anything.
            if (RelativeControlURL == string.Empty) return false;

            _client.Action = ServiceType + "#" + methodName;
            _client.Namespace = ServiceType;
            _client.URI = ControlURL.ToString();

            // set up default headers
            if (headerArgs == null)
                headerArgs = new NameValueCollection();
            
            // The default header always overwrites any evHeader value the caller supplied.
            headerArgs["evHeader"] = Common.DefaultHeader;

            // invoke upnp api
            _client.Invoke(
                new SoapRequest
                {
                    Name = methodName,
                    Headers = headerArgs,
                    Arguments = inputArgs
                }
                );
            // True means only that the request completed without throwing. The response is not
            // inspected.
            return true;
        }

        public Task<string> InvokeAsync(IAction action)
        {
            return InvokeAsync(action, Common.UpnpTimeout);
        }

        /// <summary>
        /// Timeout is in milliseconds, so 30000 allows 30 seconds.
        /// </summary>
        public async Task<string> InvokeAsync(IAction action, int timeout)
        {
            if (action == null) throw new ArgumentNullException("action");

            // get parameters and values
            var headers = action.GetArguments(ArgumentType.Header);
            var inputValues = action.GetArguments(ArgumentType.In);

            // set up default headers
            headers["evHeader"] = Common.DefaultHeader;

            // set up SOAP client
            var client = new GenericSoapClient();
            client.Action = action.ActionType;
            client.Namespace = ServiceType;
            client.URI = ControlURL.ToString();
            // invoke SOAP action
            var result = await client.InvokeAsync(new SoapRequest
            {
                Name = action.Name,
                Headers = headers,
                Arguments = inputValues,
                Timeout = TimeSpan.FromMilliseconds(timeout),
            });

            // update action's output values
            foreach (string key in result.OutputArguments)
            {
                // Output values are written back into the given action. Known arguments are
                // updated, and names the action lacks are added as Out arguments.
                Argument arg = action.GetArgument(key);
                if (arg != null)
                    arg.Value = result.OutputArguments[key];
                else
                    action.AddArgument(new Argument(key, result.OutputArguments[key], ArgumentType.Out));
            }
            // This returns the response element name, not an output value.
            return result.Name;
        }

        /// <summary>Invokes a service action.</summary>
        public string Invoke(IAction action)
        {
            return Invoke(action, Common.UpnpTimeout);
        }

        /// <summary>Invokes a service action.</summary>
        public string Invoke(IAction action, int timeout)
        {
            // This mirrors InvokeAsync but blocks until the response arrives.
            if (action == null) throw new ArgumentNullException("action");

            // get parameters and values

            var headers = action.GetArguments(ArgumentType.Header);
            var inputValues = action.GetArguments(ArgumentType.In);

            // set up default headers
            headers["evHeader"] = Common.DefaultHeader;

            // set up SOAP client
            _client.Action = action.ActionType;
            _client.Namespace = ServiceType;
            _client.URI = ControlURL.ToString();

            // invoke SOAP action
            var result = _client.Invoke(new SoapRequest
            {
                Name = action.Name,
                Headers = headers,
                Arguments = inputValues,
                Timeout = TimeSpan.FromMilliseconds(timeout)
            });

            // update action's output values
            foreach (string key in result.OutputArguments)
            {
                Argument arg = action.GetArgument(key);
                if (arg != null)
                    arg.Value = result.OutputArguments[key];
                else
                    action.AddArgument(new Argument(key, result.OutputArguments[key], ArgumentType.Out));
            }

            return result.Name;
        }
        #endregion

        #region IService Members

        /// <summary>
        /// Represents the method that will handle UPnP device state
        /// chanced event.
        /// </summary>
        public delegate void StateVariableChangeEventHandler(Hashtable vars);

        /// <summary>Event fired when state variable is changed.</summary>
        /// <remarks>Note that dictionary contains all state variables in bulk mode not
        /// only the changed ones. For details see Section 4.2.2 'Events and State Variables" in
        /// UPnP "device architecture" specifications.</remarks>
        public event StateVariableChangeEventHandler StateVariableChanged;

        #endregion


        public override string ToString()
        {
            return string.Format("Service[{0}]", ServiceType);
        }

        #region Obsolete methods

        /// <summary>
        /// Requests state variable from device.
        /// </summary>
        public bool GetStateVariable(string stateVariable, ref string val)
        {
            // QueryStateVariable uses the fixed control namespace, not the service type. An empty
            // control URL returns false with no request.
            if (RelativeControlURL == string.Empty) return false;

            _client.Action = @"urn:schemas-upnp-org:control-1-0#QueryStateVariable";
            _client.Namespace = "urn:schemas-upnp-org:control-1-0";
            _client.URI = ControlURL.ToString();

            var args = new NameValueCollection {{"varName", stateVariable}};

            SoapResponse response = _client.Invoke(
                new SoapRequest {Name = "QueryStateVariable", Arguments = args}
                );

            // The first output argument other than the echoed varName is taken as the value. If
            // there is none, this returns false and leaves val unchanged.
            foreach (string argName in response.OutputArguments.Keys)
            {
                if (argName == "varName") continue;
                val = response.OutputArguments[argName];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        public bool SubscribeToStateVariableChangeEvents(int timeout)
        {
            // Event subscription is not supported, so both methods always throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        public bool UnSubscribeFromStateVariableChangeEvents(int timeout)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Only "upnp:event" / "upnp:propchange" notifications are handled. Each e:property's first
        /// child node gives a variable name, and its text gives the value, or "" when there is no
        /// text.
        /// </summary>
        private void OnNotify(string notificationType, string notificationSubType,
                              int cacheControl, DateTime dateGenerated, string location,
                              string server, string usn, string sid, string seq, string body)
        {
            // process State variable change events;
            if (notificationType != "upnp:event" || notificationSubType != "upnp:propchange") return;
            try
            {
                // parse event message body
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                // No resolver is set, so external entities in the body are not loaded.
                doc.LoadXml(body);

                var nameSpaceMngr = new XmlNamespaceManager(doc.NameTable);
                nameSpaceMngr.AddNamespace("e", "urn:schemas-upnp-org:event-1-0");

                // read state variables changed descriptions
                var vars = new Hashtable();
                XmlNodeList nodes = doc.SelectNodes("//e:property", nameSpaceMngr);
                foreach (XmlNode node in nodes)
                {
                    XmlNode pnode = node.SelectSingleNode("./node()", nameSpaceMngr);
                    if (pnode == null) continue;
                    string value = string.Empty;
                    XmlNode textNode = pnode.SelectSingleNode("./text()", nameSpaceMngr);
                    if (textNode != null) value = textNode.Value;
                    // A variable name repeated in one body makes Hashtable.Add throw. The catch
                    // then drops the whole notification, so no event fires.
                    vars.Add(pnode.LocalName, value);
                }

                // fire event
                if (StateVariableChanged != null && vars.Count > 0)
                {
                    StateVariableChanged(vars);
                }
            }
            catch (Exception)
            {
                // eat it, message could not be processed;            
            }
        }

        #region IXmlSerializable implementation

        public XmlSchema GetSchema()
        {
            // Returning null is the usual IXmlSerializable answer when no schema is supplied.
            return null;
        }

        /// <summary>
        /// Read service' Xml serialized details.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void ReadXml(XmlReader reader)
        {
            // The reader may start on the service element or above it. Without one,
            // InvalidDataException is thrown.
            if (reader.LocalName != "service" && !reader.ReadToDescendant("service"))
                throw new InvalidDataException();

            // Only the five standard fields are read. Extended properties and the disabled flag go
            // through ReadServiceInfo/WriteServiceInfo instead.
            XmlHelper.ParseXml(reader, new Dictionary<string, System.Action>()
                                           {
                                               {"serviceType", () => ServiceType = reader.ReadString()},
                                               {"serviceId", () => ServiceId = reader.ReadString()},
                                               {"SCPDURL", () => RelativeServiceDescriptionURL = reader.ReadString()},
                                               {"controlURL", () => RelativeControlURL = reader.ReadString()},
                                               {"eventSubURL", () => RelativeEventSubURL = reader.ReadString()}
                                           }, null);
        }


        //<service>
        // <serviceType>urn:schemas-upnp-org:service:ConnectionManager:1</serviceType>
        // <serviceId>urn:upnp-org:serviceId:ConnectionManager</serviceId>
        // <SCPDURL>/ConnectionMgr.xml</SCPDURL>
        // <controlURL>/upnp/control/ConnectionMgr</controlURL>
        // <eventSubURL>/upnp/event/ConnectionMgr</eventSubURL>
        //</service>
        /// <summary>
        /// Writes service' details as Xml.
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            // This writes the same five fields ReadXml reads. Extended properties and the disabled
            // flag are left out.
            writer.WriteStartElement("service");
            writer.WriteElementString("serviceType", ServiceType);
            writer.WriteElementString("serviceId", ServiceId);
            writer.WriteElementString("SCPDURL", RelativeServiceDescriptionURL);
            writer.WriteElementString("controlURL", RelativeControlURL);
            writer.WriteElementString("eventSubURL", RelativeEventSubURL);
            writer.WriteEndElement();
        }

        #endregion
    }
}
