/*
 * Base for device actions that are flagged internal-only and report InternalDeviceActions as their
 * parent action type.
 */
using System;

namespace UtilitiesBase.DeviceActions.Internal
{
    public abstract class InternalDeviceAction : DeviceAction, IDeviceSubAction
    {
        protected InternalDeviceAction(IUpdateAgent updateAgent) : base(updateAgent)
        {
        }

        public override bool InternalOnly => true;
        public override Type ParentActionType => typeof(InternalDeviceActions);
    }
}
