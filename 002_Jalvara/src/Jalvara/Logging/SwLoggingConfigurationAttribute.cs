using log4net.Config;
using log4net.Repository;
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Jalvara.Logging
{
	/// <summary>
	/// Configures a log4net repository from an XML file, searching by relative name in the current
	/// directory, then beside the assembly.
	/// </summary>
	public class SwLoggingConfigurationAttribute : log4net.Config.ConfiguratorAttribute
	{
		/// <summary>
		/// True by default: the file is watched and the repository reloaded when it changes.
		/// </summary>
		public bool Watch { get; set; } = true;

		private const string c_defaultLogFileExtension = ".config";

		/// <summary>
		/// The name of the log4net config file. If not set, this attribute will
		/// use the name of the containing assembly as the log4net config.
		/// </summary>
		public string ConfigFile { get; set; }

		/// <summary>
		/// The extension to be used for log4net XML config files. This is only used
		/// if the <see cref="ConfigFile"/> property is not set.<br/>
		///
		/// The default is <see cref="c_defaultLogFileExtension"/> or ".config" if not set.
		/// </summary>
		public string ConfigFileExtension { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public SwLoggingConfigurationAttribute() : base(Int32.MinValue)
		{
		}

		/// <param name="assembly">The assembly that this attribute was defined on.</param>
		/// <param name="targetRepository">The repository to configure.</param>
		/// <remarks>
		/// <para>
		/// Configure the specified repository using a <see cref="log4net.Config.XmlConfigurator"/>.
		/// </para>
		/// </remarks>
		override public void Configure(Assembly assembly, ILoggerRepository targetRepository)
		{
			Trace.WriteLine(string.Format("Configuring assembly {0} (Repo: {1})", assembly, targetRepository.Name));

			var errors = new StringBuilder();
			if (tryFindConfigFile(assembly, errors, out FileInfo fileInfo))
			{
				Trace.WriteLine(string.Format("Using config file: '{0}' for assembly '{1}'", fileInfo.FullName, assembly));
				if (Watch)
					XmlConfigurator.ConfigureAndWatch(targetRepository, fileInfo);
				else
					XmlConfigurator.Configure(targetRepository, fileInfo);
			}
			else
			{
				Trace.WriteLine(string.Format("Could not find config file for assembly '{0}'", assembly));
			}
		}

		private bool tryFindConfigFile(Assembly assembly, StringBuilder errors, out FileInfo fileInfo)
		{
			fileInfo = null;
			var file = ConfigFile;
			var isDefault = false;
			// Without ConfigFile the assembly-derived name is used and marked default, so the
			// fallback below cannot repeat.
			if (file.IsMissing())
			{
				file = generateDefaultName(assembly);
				isDefault = true;
			}
			if (file.IsMissing())
			{
				return false;
			}

			return tryFindConfigFile(assembly, file, errors, isDefault, out fileInfo);
		}

		private bool tryFindConfigFile(Assembly assembly, string file, StringBuilder errors, bool isDefault, out FileInfo fileInfo)
		{
			FileInfo fileInfoTemp;
			if (!Path.IsPathRooted(file))
			{
				if (!tryFindFullPathInCurrentDirectory(file, out fileInfoTemp))
				{
					if (!tryFindFullPathInDllDirectory(assembly, file, out fileInfoTemp))
					{
						// NOP
					}
				}
			}
			else
			{
				fileInfoTemp = new FileInfo(file);
			}
			// Did not find logger config file look for appconfigxxx.dll.config format...
			if (fileInfoTemp == null || !fileInfoTemp.Exists)
			{
				// Only makes the name absolute for the trace message and the derivation below; on
				// failure the name stays as given.
				try
				{
					file = Path.GetFullPath(file);
				}
				catch (Exception)
				{
				}
				// A named file that was not found is retried once with the default name; passing
				// isDefault true ends that fallback.
				if (!isDefault)
				{
					Trace.WriteLine("Could not find log config. '" + file + "' falling back to default");
					var filename = generateDefaultName(assembly);
					return tryFindConfigFile(assembly, filename, errors, true, out fileInfo);
				}
				else
				{
					// Example: "App.dll.config" loses two extensions to "App" and becomes
					// "App.config"; each retry shortens the name, so the recursion ends.
					if (file.EndsWith(".dll.config"))
					{
						var path = Path.GetDirectoryName(file);
						var filename = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file)) +
							c_defaultLogFileExtension;
						file = Path.Combine(path, filename);
						return tryFindConfigFile(assembly, file, errors, true, out fileInfo);
					}
				}
			}
			fileInfo = fileInfoTemp;

			return fileInfo != null;
		}

		/// <summary>
		/// Example: assembly "App" gives "App.dll.config" where IsWin32 holds, otherwise
		/// "App.config".
		/// </summary>
		private string generateDefaultName(Assembly assembly)
		{
			string name = assembly.GetName().Name;
			if (Environment.OSVersion.IsWin32())
			{
				name += ".dll";
			}

			var ext = c_defaultLogFileExtension;
			if (ConfigFileExtension.IsPresent())
			{
				// Accepted with or without a dot: "xml" and ".xml" both give ".xml".
				ext = ensureDotPrefix(ConfigFileExtension);
			}
			name += ext;
			return name;
		}

		private bool tryFindFullPathInDllDirectory(Assembly assembly, string fileName, out FileInfo foundFile)
		{
			foundFile = null;
			// CodeBase is a URI; a non-file URI gives no directory to search.
			var uri = new Uri(assembly.CodeBase);
			if (!uri.IsFile)
			{
				// Can't get path
				return false;
			}
			var path = Path.GetDirectoryName(uri.LocalPath);
			var filepath = Path.Combine(path, fileName);
			var fileInfo = new FileInfo(filepath);
			foundFile = fileInfo.Exists ? fileInfo : null;
			return foundFile != null;
		}

		private bool tryFindFullPathInCurrentDirectory(string fileName, out FileInfo foundFile)
		{
			var filepath = Path.Combine(Environment.CurrentDirectory, fileName);
			var fileInfo = new FileInfo(filepath);
			foundFile = fileInfo.Exists ? fileInfo : null;
			return foundFile != null;
		}

		private string ensureDotPrefix(string configFileExtension)
		{
			if (configFileExtension[0] != '.') configFileExtension = "." + configFileExtension;
			return configFileExtension;
		}
	}
}
