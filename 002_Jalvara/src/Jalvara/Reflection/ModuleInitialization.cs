using System.Reflection;
using log4net.Core;
using Jalvara.Logging;

namespace Jalvara.Reflection
{
    public static class ModuleInitialization
    {
        /// <summary>
        /// Maps the assembly to the log4net repository named LoggingConstants.Repository, created as
        /// a LoggerRepository. On creation log4net applies the assembly's configurator attributes
        /// (for example SwLoggingConfigurationAttribute) to it; an assembly already mapped keeps its
        /// repository.
        /// </summary>
        public static void Initialize(Assembly assembly)
        {
            var selector = (DefaultRepositorySelector)LoggerManager.RepositorySelector;
            selector.CreateRepository(assembly, typeof(LoggerRepository), LoggingConstants.Repository, true);
        }
    }
}
