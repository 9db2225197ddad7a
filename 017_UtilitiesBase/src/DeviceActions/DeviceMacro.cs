/*
 * Base for device actions that attach only under a DeviceMacros parent, because ParentActionType
 * makes the ParentAction setter reject other parents.
 */
using System;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    public abstract class DeviceMacro : DeviceAction, IDeviceSubAction
    {
        protected DeviceMacro(IUpdateAgent updateAgent)
            : base(updateAgent)
        {

        }

        public override Type ParentActionType
        {
            get
            {
                return typeof(DeviceMacros);
            }
        }
    }
}
