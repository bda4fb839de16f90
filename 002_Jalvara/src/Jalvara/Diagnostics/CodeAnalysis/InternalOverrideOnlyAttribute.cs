namespace Jalvara.Diagnostics.CodeAnalysis
{
    using System;

    /// <summary>
    /// Class or interface members decorated with this attribute must be overridden,
    /// or implemented by the inheriting class or interface
    /// and should not be called outside of the assembly declaring this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class InternalOverrideOnlyAttribute : Attribute
    {
        /// <summary>
        /// A marker with no data: allowed once per method and inherited by overrides.
        /// </summary>
        public InternalOverrideOnlyAttribute()
        {
        }
    }
}
