/*
 * Tree node for a UPnP service. It fills its children lazily, one ActionNode per action, when
 * expanded. Its text comes from the service type, and it re-resolves its service from the parent
 * device node when that device changes. Changes cascade: setting Service triggers OnChanged, which
 * also calls OnChanged on every TreeNodeEx child.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Renvetec.Core;
using Renvetec.UPnP;

namespace Renvetec.Controls
{
    public class ServiceNode : TreeNodeEx
    {
        private IService _service;

        #region "Constructors"

        public ServiceNode(IService service)
        {
            service.AssertNotNull("service");

            LoadOnDemand = true;
            HasChildren = true;

            // Assigning through the property runs OnChanged. A node not yet added to a tree has no
            // parent, so this first pass only sets the text.
            Service = service;
            EnsurePlaceHolderNode();
        }
        #endregion

        #region Public Methods

        public IDictionary GetDetails()
        {
            // Returns five entries keyed by the name of the IService property each value comes
            // from.
            return new ListDictionary
            {
                {"ControlURL", _service.ControlURL},
                {"EventSubURL", _service.EventSubURL},
                {"ServiceDescriptionURL", _service.ServiceDescriptionURL},
                {"ServiceId", _service.ServiceId},
                {"ServiceType", _service.ServiceType},
            };
        }
        #endregion

        #region Internal Virtuals

        protected override void CreateChildNodes()
        {
            base.CreateChildNodes();

            // The description is read before the count check, so an empty result on the first
            // expand is retried rather than kept.
            Service.ReadServiceDescription();

            foreach (IAction action in Service.Actions)
                Nodes.Add(new ActionNode(action));

            if (Service.ActionCount == 0)
            {
                // Don't mark as children created just to render "+", re-try on the next expand.
                ChildNodesCreated = false;
                Collapse();
            }
        }

        protected override void OnChanged(object sender = null, System.EventArgs e = null)
        {
            if (DeviceNode != null )
            {
                // Deal with new device instance, or just gone offline? The latter is handled in the control.
                var newService = DeviceNode.Device.GetService(Service.ServiceType);
                if (newService != null)
                {
                    // Assigns the field, not the property, so OnChanged is not re-entered.
                    _service = newService;

                    // The new service instance has no actions yet, so reset the child nodes.
                    if (newService.ActionCount == 0)
                    {
                        Collapse();
                        this.ClearChildNodes();
                    }
                }
                else
                {
                    // A service type missing from the device's current instance removes this node
                    // and skips the text update and the child propagation.
                    Remove();
                    return;
                }
            }

            Text = _service.ServiceType;
            
            // propagate changes to the child nodes
            foreach (var node in ChildNodes.OfType<TreeNodeEx>())
                node.OnChanged();
        }
        #endregion

        #region Public Properties

        public IService Service 
        {
            get { return _service; }
            set
            {
                _service = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Direct cast: null when the node is detached, and an exception if the parent is any other
        /// node type.
        /// </summary>
        public UPnPDeviceNode DeviceNode { get { return (UPnPDeviceNode)Parent; } }

        #endregion
    }
}
