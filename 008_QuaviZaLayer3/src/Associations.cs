/*
 * Declares the contract for a set of associations, with change notifications tagged by an action
 * kind, load-progress events, change tracking, and per-NVR camera counts keyed by a UDN string.
 */
using System;
using System.Collections.Generic;
using SeldaVio.Renvetec;

namespace QuaviZa.Layer3
{
    public enum AssociationChangedAction
    {
        Added,
        Changed,
        Removed,
        Cleared,
        Refresh,
    }

    public interface IAssociations : IEnumerable<Association>
    {
        RenvetecDevice None { get; }

        bool IsActive { get; set; }

        int Count { get; }
        bool HasChanges { get; }
        bool IsLoaded { get; }
        event EventHandler<LoadProgressChangesEventArgs> LoadProgressChanged;
        event EventHandler<AssociationChangedEventArgs> AssociationsChanged;
        /// <summary>
        /// Expected to run before IsLoaded and the per-NVR counts mean anything.
        /// </summary>
        void BuildAssociations();
        int GetAssociatedCameraCount(string nvrUdn);
        void CancelChanges();
        void Clear();
        IEnumerable<AssociationList> GetAssociationLists();
    }
}
