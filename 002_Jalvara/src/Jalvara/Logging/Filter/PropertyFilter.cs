/*
 * Narrows the log4net property filter with an inclusive level range: when the base match fires,
 * the event's level decides the outcome.
 */
using log4net.Core;
using log4net.Filter;

namespace Jalvara.Logging.Filter
{

	public class PropertyFilter : log4net.Filter.PropertyFilter
	{
		public Level MinLevel { get; set; }
		public Level MaxLevel { get; set; }

		public override FilterDecision Decide(LoggingEvent loggingEvent)
		{
			var baseResult = base.Decide(loggingEvent);
			
			// Only the base result that AcceptOnMatch produces on a match is re-evaluated, and
			// Neutral passes through. For example, with AcceptOnMatch true, MinLevel WARN and a
			// matching INFO event, Accept becomes Deny.
			if(	(MinLevel != null || MaxLevel != null)
				&& ((!AcceptOnMatch && baseResult==FilterDecision.Deny)
				|| (AcceptOnMatch && baseResult == FilterDecision.Accept)))
			{
				var logLevelMatches = true;
				if (MinLevel != null && loggingEvent.Level < MinLevel)
				{
					logLevelMatches = false;
				}
				else if (MaxLevel != null && loggingEvent.Level > MaxLevel)
				{
					logLevelMatches = false;
				}

				baseResult = AcceptOnMatch
					? logLevelMatches ? FilterDecision.Accept : FilterDecision.Deny
					: logLevelMatches ? FilterDecision.Deny : FilterDecision.Accept;
			}

			return baseResult;
		}
	}
}
