/*
 * Wraps a UPnP action in a tree node titled with the action name; on change it re-fetches the
 * action by name from its parent service node and removes itself if the service no longer has it,
 * while GetDetails flattens the action into label/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;

using Renvetec.UPnP;

namespace Renvetec.Controls
{
    public class ActionNode : TreeNodeEx
    {
        public ActionNode(IAction action)
            : base()
        {
            LoadOnDemand = false;
            this.HasChildren = false;
            
            this.Action = action;
        }

        /// <summary>
        /// Keys must stay unique because ListDictionary.Add throws on a duplicate; the blank entry
        /// is a spacer, and the third argument, for example, becomes key "Argument 2" with value
        /// "name - type".
        /// </summary>
        public IDictionary GetDetails()
        {
            var details = new ListDictionary();
            details.Add("Name", _action.Name);
            details.Add("Namespace", _action.Namespace);
            details.Add("ActionType", _action.ActionType);
            details.Add(string.Empty, string.Empty);
            details.Add("Arguments:", string.Empty);

            int i = 0;
            foreach (var argument in _action.Arguments)
            {
                details.Add(string.Format("Argument {0:N0}", i), string.Format("{0} - {1}", argument.Name, argument.ArgumentType));

                i++;
            }
            
            return details;
        }

        protected override void OnChanged(object sender, EventArgs e)
        {
            // Without a parent service node the current action is kept and only the text is
            // refreshed.
            if (this.ServiceNode != null)
            {
                //Update the action object in case of changes
                var action = this.ServiceNode.Service.GetAction(this.Action.Name);

                if (action != null)
                {
                    var old = _action;
                    _action = action;
                    
                    //Copy old arguments
                    foreach (var arg in old.Arguments)
                        _action.AddArgument(arg);
                }
                else
                {
                    //Invalid (or removed) action
                    Remove();
                    // Returning skips the text update for a node that is no longer in the tree.
                    return;
                }
            }

            this.Text = _action.Name;
        }

        private IAction _action = null;
        public IAction Action
        {
            get { return _action; }
            set
            {
                _action = value;

                OnChanged();
            }
        }

        public ServiceNode ServiceNode
        {
            // Yields null when unparented; a parent of another node type makes the cast throw.
            get { return (ServiceNode)Parent; }
        }

        public UPnPDeviceNode DeviceNode
        {
            get { return this.ServiceNode.DeviceNode; }
        }
    }
}
