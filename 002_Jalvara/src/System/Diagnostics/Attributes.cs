/*
 * Declares exception and attribute types under the System namespaces that the C# compiler
 * recognises by their full names, so nullable-flow analysis, required members, init accessors,
 * caller argument expressions and module initializers work even when the referenced base library
 * does not supply these types. The attribute classes hold no state; the compiler reads their
 * arguments from metadata at each use site, so empty constructor bodies are enough.
 */
using System.Runtime.CompilerServices;

namespace System.Diagnostics
{
    /// <summary>
    /// Thrown where control is expected never to arrive; the parameterless constructor supplies a
    /// fixed default message.
    /// </summary>
    public sealed class UnreachableException : Exception
    {
        public UnreachableException(string message) : base(message) { }
        public UnreachableException() : base("Executed an unreachable block of code.") { }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class DoesNotReturnAttribute : Attribute
    {
        public DoesNotReturnAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    public class DoesNotReturnIfAttribute : Attribute
    {
        /// <summary>
        /// The argument is discarded here, because analysis takes the bool from the attribute usage
        /// and not from any stored field.
        /// </summary>
        public DoesNotReturnIfAttribute(bool argument) { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    public class NotNullIfNotNullAttribute : Attribute
    {
        public NotNullIfNotNullAttribute(string value) { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    public class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    public class MaybeNullAttribute : Attribute { }

    /// <summary>
    /// AllowMultiple lets several of these stack on one member, and the two constructors accept
    /// either one member name or a list of them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public class MemberNotNullAttribute : Attribute
    {
        public MemberNotNullAttribute(string memberName) { }
        public MemberNotNullAttribute(params string[] memberName) { }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public class MemberNotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// Members are treated as non-null only after the method returns the given bool value, for
        /// example true from a Try-style method.
        /// </summary>
        public MemberNotNullWhenAttribute(bool returnValue, string memberName) { }
        public MemberNotNullWhenAttribute(bool returnValue, params string[] memberName) { }
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute(bool returnValue) { }
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public class AllowNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public class DisallowNullAttribute : Attribute { }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler fills the marked optional parameter with the source text of the argument passed
    /// for the named parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class CallerArgumentExpressionAttribute : Attribute
    {
        public CallerArgumentExpressionAttribute(string argName) { }
    }

    /// <summary>
    /// Indicates that compiler support for required members is available.
    /// </summary>
    public class RequiredMemberAttribute : Attribute
    {
        public RequiredMemberAttribute() { }
    }

    /// <summary>
    /// Reserved for use by a compiler for tracking metadata.
    /// This class should not be used by developers in source code.
    /// </summary>
    public class IsExternalInit { }

    /// <summary>
    /// The compiler emits this on types with required members, naming the feature that consumers
    /// must support.
    /// </summary>
    public class CompilerFeatureRequiredAttribute : Attribute
    {
        public CompilerFeatureRequiredAttribute(string name) { }
    }

    /// <summary>
    /// The compiler calls a method marked with this attribute when the module is loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
