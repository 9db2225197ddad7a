using System;
using System.Collections.Generic;

namespace QuaviZa.Layer3
{
    /// <summary>
    /// One camera's link to a recorder.
    /// </summary>
    public class Association
    {
    }

    /// <summary>
    /// The associations of one recorder, or of the None pseudo-device.
    /// </summary>
    public class AssociationList : List<Association>
    {
    }

    public class LoadProgressChangesEventArgs : EventArgs
    {
    }

    public class AssociationChangedEventArgs : EventArgs
    {
        public AssociationChangedEventArgs(AssociationChangedAction action)
        {
            Action = action;
        }

        public AssociationChangedAction Action { get; private set; }
    }
}
