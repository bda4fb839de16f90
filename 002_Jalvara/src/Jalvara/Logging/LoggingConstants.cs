/*
 * Holds one string constant, Repository, with the value "Jalvara".
 */
using System.ComponentModel;

namespace Jalvara.Logging
{
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class LoggingConstants
	{
		public const string Repository = "Jalvara";
	}
}
