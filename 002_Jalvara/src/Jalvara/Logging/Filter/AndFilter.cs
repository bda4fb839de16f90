/*
 * A log4net filter that decides only when every child filter accepts the event, giving Accept or
 * Deny by AcceptOnMatch, and Neutral otherwise.
 */
using log4net.Core;
using log4net.Filter;
using System;
using System.Collections.Generic;

namespace Jalvara.Logging.Filter
{
	public class AndFilter : FilterSkeleton
	{
		private readonly IList<IFilter> filters = new List<IFilter>();
		/// <summary>
		/// Each assignment, such as each Filter element in XML config, appends another child.
		/// </summary>
		public IFilter Filter { set { filters.Add(value); } }

		public bool AcceptOnMatch { get; set; }

		public override FilterDecision Decide(LoggingEvent loggingEvent)
		{
			if (loggingEvent == null) { throw new ArgumentNullException("loggingEvent"); }
			foreach (var filter in filters)
			{
				if (filter.Decide(loggingEvent) != FilterDecision.Accept) { return FilterDecision.Neutral; }
			}
			return AcceptOnMatch ? FilterDecision.Accept : FilterDecision.Deny;
		}
	}
}
