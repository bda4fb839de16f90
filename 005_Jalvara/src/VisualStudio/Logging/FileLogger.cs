using System.IO;

namespace Jalvara.VisualStudio.Logging
{
	internal sealed class FileLogger : Logger
	{
		private readonly string path;

		public FileLogger(string path) : base()
		{
			this.path = path;
		}

		/// <summary>
		/// Appends to the file at the path given to the constructor.
		/// </summary>
		protected override TextWriter Open()
		{
			return File.AppendText(path);
		}
	}
}
