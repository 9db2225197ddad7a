namespace Renvetec.UPnP
{
    /// <summary>
    /// Element names and values of a UPnP service description (SCPD). They are constants so the
    /// parsers can use them as case labels.
    /// </summary>
    public static class UPnPXmlConstants
    {
        public const string actionNode = "action";
        public const string argumentListNode = "argumentList";
        public const string argumentNode = "argument";
        public const string nameNode = "name";
        public const string relatedStateVariableNode = "relatedStateVariable";
        public const string directionNode = "direction";

        public const string inArgumentType = "in";
        public const string outArgumentType = "out";
        public const string inOutArgumentType = "inout";
    }
}
