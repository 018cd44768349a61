/*
 * The C# compiler recognizes these nullable-analysis attributes by their full name, so declaring
 * them internal in this namespace lets code in this assembly use them.
 */
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that an input argument was not null when the call returns.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class NotNullAttribute : Attribute
    {
        public NotNullAttribute()
        {
        }
    }

    /// <summary>
    /// The marked return or member is non-null whenever the argument of the named parameter is
    /// non-null, and AllowMultiple lets several parameters be named.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        public NotNullIfNotNullAttribute(string parameterName) => ParameterName = parameterName;

        public string ParameterName { get; }
    }
}
