/*
 * Keeps the kernel's persistent settings in an XML file named after the application's major.minor
 * version, inside a config directory that depends on the OS. The constructor first builds the
 * current values from application info and the port environment variable, then reads the file. A
 * missing or unreadable file is replaced with those values, while a readable one contributes only
 * its remote-access flag and a non-zero port, and is rewritten if version, paths or port still
 * differ. Reading and writing share one serializer and one set of schema-validating reader
 * settings, built once in the static constructor.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using torneTec.Veos.Components.SimulatorKernel.Properties;
using torneTec.Veos.Libraries.VeosCore.Logging;
using VeosKernelConfiguration = torneTec.Veos.Simulator.Contracts.Xsd.VeosKernelConfiguration;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Config
{
	internal class SimulatorConfigFile
	{
		private const int DefaultSimulatorPort = 7216;
		private static readonly XmlSerializer Serializer;
		private static readonly XmlReaderSettings ReaderSettings;
		private static readonly XmlWriterSettings WriterSettings;

		/// <summary>
		/// Values in effect for this instance; only RemoteAccessEnabled changes after construction.
		/// </summary>
		private readonly VeosKernelConfiguration config;
		private readonly string configDirectoryPath;
		private readonly string configFilePath;

		/// <summary>
		/// Runs once per process, so every instance shares the serializer and settings; the schema
		/// comes from an embedded resource, and the empty handler discards any events raised while
		/// reading the schema itself.
		/// </summary>
		static SimulatorConfigFile()
		{
			Serializer = CreateXmlSerializerWithoutInternallyCaughtException(typeof(VeosKernelConfiguration));
			XmlSchema schema;
			using (var reader = new StringReader(Resources.VeosKernelConfiguration))
			{
				schema = XmlSchema.Read(reader, (sender, e) => { });
			}

			ReaderSettings = new XmlReaderSettings
			{
				ValidationType = ValidationType.Schema,
			};

			ReaderSettings.Schemas.Add(schema);
			// With the compiled schema attached, a file that breaks it throws during Deserialize,
			// which Read turns into a null result.
			ReaderSettings.Schemas.Compile();
			WriterSettings = new XmlWriterSettings { Indent = true, IndentChars = "  " };
		}

		public SimulatorConfigFile()
		{
			var applicationCoreServices = SimulatorKernelComponent.ApplicationCoreServices;
			var version = applicationCoreServices.ApplicationInformation.ApplicationVersion;
			configDirectoryPath = GetConfigDirectoryPath();
			var configFileName = version.ToString(2) + ".config";
			configFilePath = Path.Combine(configDirectoryPath, configFileName);

			// Combines the 64-bit binaries folder with the lower-cased AppDomain friendly name.
			var executablePath = Path.Combine(
				applicationCoreServices.ApplicationEnvironment.ApplicationRootDirectory.X64BinaryFilesFolder.FullPath,
				AppDomain.CurrentDomain.FriendlyName.ToLower());

			this.config = new VeosKernelConfiguration
			{
				Version = version.ToString(),
				RootDirectoryPath = applicationCoreServices.ApplicationEnvironment.ApplicationRootDirectory.FullPath,
				ExecutablePath = executablePath,
				RemoteAccessEnabled = false,
				VeosKernelServicePort = GetSimulatorPort(),
			};

			// Read config file
			var config = Read();
			// A missing file or any read failure lands here: the computed values are persisted and
			// nothing from the file is kept.
			if (config == null)
			{
				Write(this.config);
				return;
			}

			if (config.RemoteAccessEnabled != this.config.RemoteAccessEnabled)
			{
				// Only exception: if RemoteAccessEnabled was set in the config file, keep this change!
				this.config.RemoteAccessEnabled = config.RemoteAccessEnabled;
			}

			// in case of invalid port turn back to default value!
			if ((config.VeosKernelServicePort != default) && (config.VeosKernelServicePort != this.config.VeosKernelServicePort))
			{
				// A zero port counts as unset, so the computed port stays; e.g. file 0 with
				// current 7216 keeps 7216, and the comparison below then rewrites the file.
				this.config.VeosKernelServicePort = config.VeosKernelServicePort;
			}

			// Version and paths always come from the running install, so any stale value in the
			// file, or a zero port, triggers a rewrite; a matching file is left untouched.
			if ((!string.Equals(config.Version, this.config.Version))
				|| (!string.Equals(config.ExecutablePath, this.config.ExecutablePath))
				|| (!string.Equals(config.RootDirectoryPath, this.config.RootDirectoryPath))
				|| (config.VeosKernelServicePort != this.config.VeosKernelServicePort))
			{
				Write(this.config);
			}
		}

		public string Version => this.config.Version;

		public string RootDirectoryPath => this.config.RootDirectoryPath;

		public string ExecutablePath => this.config.ExecutablePath;

		public int VeosKernelServicePort => this.config.VeosKernelServicePort;

		public bool RemoteAccessEnabled
		{
			get => this.config.RemoteAccessEnabled;
			set
			{
				// The copy is written first, so if Write throws, the in-memory flag keeps its old
				// value; if Write only logs a missing directory, memory still changes while the
				// file does not.
				var newConfig = Clone(this.config);
				newConfig.RemoteAccessEnabled = value;
				Write(newConfig);

				this.config.RemoteAccessEnabled = value;
			}
		}

		private static int GetSimulatorPort()
		{
			// For example "8000" yields 8000, while an unset, blank or non-numeric value such as
			// "abc" falls back to 7216.
			var environmentVariable = Environment.GetEnvironmentVariable("VEOS_SIMULATOR_PORT");
			if ((string.IsNullOrWhiteSpace(environmentVariable) == false) && (int.TryParse(environmentVariable, out var port)))
			{
				return port;
			}

			return DefaultSimulatorPort;
		}

		private static string GetConfigDirectoryPath()
		{
			var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

			// Windows uses the common application data folder; every other platform uses a fixed
			// path under /opt.
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
			{
				return Path.Combine(programData, "tornetec", "veos", "config");
			}
			else
			{
				// Linux
				return Path.Combine("/opt", "tornetec", "share", "veos", "config");
			}
		}

		/// <summary>
		/// Field-by-field copy so the setter can change one value without touching the live
		/// configuration; a field missing here is lost in that write.
		/// </summary>
		private static VeosKernelConfiguration Clone(VeosKernelConfiguration config)
		{
			return new VeosKernelConfiguration
			{
				ExecutablePath = config.ExecutablePath,
				RemoteAccessEnabled = config.RemoteAccessEnabled,
				Version = config.Version,
				RootDirectoryPath = config.RootDirectoryPath,
				VeosKernelServicePort = config.VeosKernelServicePort,
			};
		}

		/// <summary>
		/// FromTypes returns one serializer per type passed, so element 0 belongs to the single
		/// requested type.
		/// </summary>
		private static XmlSerializer CreateXmlSerializerWithoutInternallyCaughtException(Type type) =>
			XmlSerializer.FromTypes(new[] { type })[0];

		private VeosKernelConfiguration Read()
		{
			// Absence is not logged; the constructor treats null as a signal to write the computed
			// values.
			if (File.Exists(this.configFilePath) == false)
			{
				return null;
			}

			try
			{
				using (var fileStream = File.Open(this.configFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (var xmlReader = XmlReader.Create(fileStream, ReaderSettings))
				{
					return (VeosKernelConfiguration)Serializer.Deserialize(xmlReader);
				}
			}
			catch (Exception ex)
			{
				// I/O, schema and deserialization failures are handled alike: logged and reported
				// as null, so the caller overwrites the file.
				LogFile.Default.Error($"Could not read {this.configFilePath}. The following exception will be ignored: {ex}");
				return null;
			}
		}

		private void Write(VeosKernelConfiguration config)
		{
			// Only on Windows is the directory created; elsewhere it must already exist, otherwise
			// the write is skipped with a log entry instead of an exception.
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
			{
				Directory.CreateDirectory(this.configDirectoryPath);
			}

			if (Directory.Exists(this.configDirectoryPath) == false)
			{
				LogFile.Default.Error("Could not find directory " + this.configDirectoryPath + ". The config file will not be written.");
				return;
			}

			// File.Create truncates an existing file, so the whole configuration is replaced,
			// indented two spaces per level.
			using (var fileStream = File.Create(this.configFilePath))
			using (var xmlWriter = XmlWriter.Create(fileStream, WriterSettings))
			{
				Serializer.Serialize(xmlWriter, config);
			}
		}
	}
}
