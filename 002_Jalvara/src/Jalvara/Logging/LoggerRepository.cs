using log4net.Appender;
using log4net.Repository.Hierarchy;


namespace Jalvara.Logging
{
    /// <summary>
    /// A log4net Hierarchy that adds nothing to the base behavior.
    /// </summary>
    public class LoggerRepository : Hierarchy
    {
        public LoggerRepository()
        {
        }
    }
}
