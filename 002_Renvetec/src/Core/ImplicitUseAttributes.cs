using System;

namespace Renvetec.Core
{
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Itself is used here before it is declared; C# allows this because enum members refer to
        /// each other by value.
        /// </summary>
        Default = Itself,
        Itself = 1,
        /// <summary>
        /// Members of entity marked with attribute are used implicitly 
        /// as well as entity itself
        /// </summary>
        Members = 2,
        /// <summary>
        /// Entity marked with attribute and all ite members used implicitly 
        /// </summary>
        WithMembers = Itself | Members
    }

    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default combines all three kinds, which gives the value 7.
        /// </summary>
        Default = Access | Assign | Instantiated,
        /// <summary>
        /// Using only creation class by new ()
        /// </summary>
        Instantiated = 4,
        /// <summary>
        /// Only field/properties access NOT calling methods or other members 
        /// </summary>
        Access = 1,
        /// <summary>
        /// Only the property or field is written.
        /// </summary>
        Assign = 2,
    }
}

namespace Renvetec.Core
{
    /// <summary>
    /// Marks a class that is created without a visible call, e.g. by the IoC container.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
