using System.IO;

namespace Jalvara.VisualStudio.Logging
{
	internal sealed class FileLogger : Logger
	{
		public FileLogger() : base()
		{
		}

		/// <summary>
		/// Opening always throws NotSupportedException, so this logger never produces a writer.
		/// </summary>
		protected override TextWriter Open()
		{
			throw new System.NotSupportedException();
		}
	}
}
