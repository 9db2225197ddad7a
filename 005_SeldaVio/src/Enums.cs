/*
 * Declares enums for a three-state flag, device search types, filter methods and types, license
 * features and types, and log entry kinds. Each search and filter method value carries a
 * Description attribute from System.ComponentModel with its display text.
 */
using System.ComponentModel;

namespace SeldaVio
{
    public enum ThreeStateBool
    {
        /// <summary>
        /// NotSet is zero, so a field of this type that was never assigned reads as NotSet.
        /// </summary>
        NotSet = 0,
        True,
        False
    }

    public enum SearchType
    {
        [Description("All Devices")]
        All = 0,
        [Description("Decoder")]
        Decoder,
        [Description("Encoder")]
        Encoder,
        [Description("MDD")]
        MDD,
        [Description("NVR")]
        NVR,
        [Description("RemoteUI")]
        RemoteUI
    }

    public enum FilterMethod
    {
        [Description("Starts With")]
        StartsWith = 0,
        [Description("Contains")]
        Contains,
        [Description("Is Exactly")]
        IsExactly,
        [Description("Regular Expression")]
        Regex,
        /// <summary>
        /// Every value matches.
        /// </summary>
        [Description("Accept All")]
        AcceptAll,
    }

    public enum FilterType
    {
        DeviceType = 0,
    }

    public enum LicenseFeature
    {
        Layer3 = 0,
        InternalVersion,
        DeviceSpy,
        /// <summary>
        /// ManageAssociations has the same value as Layer3 (0), so the two names compare equal as
        /// one feature.
        /// </summary>
        ManageAssociations = Layer3
    }

    public enum LicenseType
    {
        /// <summary>
        /// Numbering starts at 1, so a default zero value matches no named license type.
        /// </summary>
        Normal = 1,
        Site = 2,
        Trial = 3,
    }

    public enum LogEntryType
    {
        Information = 0,
        Error = 1,
        Success = 2,
    }
}
