/*
 * Declares attributes that have no behavior of their own and serve only as metadata read back
 * through reflection. The AttributeUsage on each one limits where it may be placed and whether it
 * repeats or is inherited. Most are empty; the others keep one constructor value behind a
 * property, and only the localization attribute lets that value change and defines equality.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Renvetec.Core
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple=false, Inherited=true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// Set by the constructor and still writable through Required, so an instance's equality
        /// result can change after it is created.
        /// </summary>
        private bool _required;
        public LocalizationRequiredAttribute(bool required)
        {
                _required = required;
        }
    
        public bool Required { get { return _required; } set { _required = value; } }
    
            public override bool Equals(object obj)
            {
            LocalizationRequiredAttribute attribute = obj as LocalizationRequiredAttribute;
                // The class is sealed, so a successful cast means the exact same type; null or any
                // other type gives false.
                return attribute != null && attribute._required == this._required;
            }
    
            public override int GetHashCode()
            {
                // Uses the base hash rather than one built from _required.
                return base.GetHashCode();
            }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple=false, Inherited=true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
    /// <summary>
    /// Stored as given with no check, so null or a name that matches no parameter is accepted.
    /// </summary>
    private readonly string _formatParameterName;
    
        public StringFormatMethodAttribute(string formatParameterName)
        {
                _formatParameterName = formatParameterName;
        }
    
        public string FormatParameterName
        {
            get { return _formatParameterName; }
        }
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple=false)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
    public sealed class AssertionMethodAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple=false, Inherited=true)]
    public sealed class AssertionConditionAttribute : Attribute
    {
    private readonly AssertionConditionType _conditionType;
    
        public AssertionConditionAttribute(AssertionConditionType conditionType)
        {
        _conditionType = conditionType;
    }

        public AssertionConditionType ConditionType
        {
            get { return _conditionType; }
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
    public sealed class TerminatesProgramAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | 
    AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field,
    AllowMultiple = false, Inherited = true)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | 
    AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field,
    AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
     AllowMultiple=false, Inherited = true)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }

    /// <summary>
    /// The attribute is applied to itself, naming Attribute as the required base, and AllowMultiple
    /// lets one class carry several such lists.
    /// </summary>
    [BaseTypeRequired(typeof(Attribute)),
    AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=true)]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
    private readonly Type[] _baseTypes;
    
        public BaseTypeRequiredAttribute(params Type[] baseTypes)
        {
        // The params array is kept as is: a call with no types stores an empty array, and an
        // explicit null is stored as null.
        _baseTypes = baseTypes;
    }

        public IEnumerable<Type> BaseTypes
        {
            // Returns the stored array itself, not a copy.
            get { return this._baseTypes; }
        }
    }
}
