using System.Reflection;

namespace Jalvara.Reflection
{
    public static class ParameterInfoExtensions
    {
        /// <summary>
        /// True for a C# out parameter; ref and in parameters are by-reference too but are not out.
        /// </summary>
        public static bool IsOutParameter(this ParameterInfo parameter)
            => parameter.IsOut && parameter.ParameterType.IsByRef && !parameter.IsIn;
    }
}
