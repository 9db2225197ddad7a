using System;
using System.Xml;

namespace Renvetec.UPnP
{
    // UPnP Device Architecture 1.0
    //
    // 3.2.3. argument
    // name
    // The name of the argument.
    // This name is sent as the element name in the <u:actionName>actionResponse envelope.

    // direction
    // "in" (the action only inputs this argument from the Control Point), "out"
    // (the action only outputs this argument to the Control Point) or "inout".

    // 3.2.4. relatedStateVariable
    // This element must be the name of a state variable in a serviceStateTable.

    // Argument
    // |-Name
    // |-Direction
    // |-RelatedStateVariable
    // |-Value

    /// <summary>
    /// Arguments of an action
    /// </summary>
    public class Argument : ICloneable
    {
        /// <summary>
        /// A null value becomes an empty string, whereas the other constructor keeps null.
        /// </summary>
        public Argument(string name, ArgumentType argType, object value)
            : this(name, value != null ? value.ToString() : string.Empty, argType)
        {
        }

        /// <summary>
        /// Name must not be null; value may be.
        /// </summary>
        public Argument(string name = "", string value = "", ArgumentType argType = ArgumentType.In)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            Name = name;
            Value = value;
            ArgumentType = argType;
            RelatedStateVariable = string.Empty;
        }

        /// <summary>
        /// The reader must be on the argument start element. It returns on the next argument node,
        /// the closing tag, and leaves the reader there.
        /// </summary>
        public static Argument CreateFromXml(XmlTextReader reader)
        {
            if (reader.LocalName != UPnPXmlConstants.argumentNode)
                throw new ArgumentException(string.Format("Expected XmlTextReader positioned to '{0}' element.", UPnPXmlConstants.argumentNode));

            // If there is no direction element, the argument stays In, the constructor default.
            var arg = new Argument();

            while (reader.Read()) //move to next node
            {
                switch (reader.LocalName)
                {
                    case UPnPXmlConstants.nameNode:
                        arg.Name = reader.ReadString();
                        break;
                    case UPnPXmlConstants.relatedStateVariableNode:
                        arg.RelatedStateVariable = reader.ReadString();
                        break;
                    case UPnPXmlConstants.directionNode:
                        switch (reader.ReadString())
                        {
                            case UPnPXmlConstants.inArgumentType:
                                arg.ArgumentType = ArgumentType.In;
                                break;
                            case UPnPXmlConstants.outArgumentType:
                                arg.ArgumentType = ArgumentType.Out;
                                break;
                            case UPnPXmlConstants.inOutArgumentType:
                            // Any unrecognised direction string is treated as InOut.
                            default:
                                arg.ArgumentType = ArgumentType.InOut;
                                break;
                        }
                        break;
                    case UPnPXmlConstants.argumentNode:
                        return arg;
                }
            }
            return arg;
        }

        /// <summary>
        /// Name of argument
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Polarity of argument
        /// </summary>
        public ArgumentType ArgumentType { get; private set; }

        /// <summary>
        /// Value of argument
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The related state var of the argument
        /// </summary>
        public string RelatedStateVariable { get; set; }

        /// <summary>
        /// Copies RelatedStateVariable too, which the constructor would otherwise reset to empty.
        /// </summary>
        public object Clone()
        {
            return new Argument(Name, Value, ArgumentType) { RelatedStateVariable = RelatedStateVariable };
        }

        public override string ToString()
        {
            return string.Format("Argument '{0}': {1}", Name, Value);
        }
    }
}
