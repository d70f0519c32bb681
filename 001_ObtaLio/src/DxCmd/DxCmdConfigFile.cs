using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AdminClient")]

namespace DxCmd
{
	/// <summary>
	/// The CLI configuration, kept as JSON in config.json of the folder the cliConfigFolder setting
	/// names, else of the user's config folder.
	/// </summary>
	internal class DxCmdConfigFile
	{
		public bool EnableCompletions { get; set; }

		public bool EnableValidators { get; set; }

		public DxCmdConfig Active { get; set; }

		public List<DxCmdConfig> Saved { get; set; }

		public DxCmdConfigFile(bool enableCompletions, bool enableValidators)
		{
			EnableCompletions = enableCompletions;
			EnableValidators = enableValidators;
		}

		private static string FilePath
		{
			get
			{
				string folder = ConfigurationManager.AppSettings["cliConfigFolder"];
				if (string.IsNullOrEmpty(folder))
				{
					folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dxcmd");
				}
				return Path.Combine(Path.GetFullPath(folder), "config.json");
			}
		}

		/// <summary>
		/// The saved configuration, or the defaults with the local connection active.
		/// </summary>
		public static DxCmdConfigFile ReadConfig()
		{
			if (File.Exists(FilePath))
			{
				return JsonConvert.DeserializeObject<DxCmdConfigFile>(File.ReadAllText(FilePath), new EnumToStringConverter());
			}
			return new DxCmdConfigFile(enableCompletions: true, enableValidators: true) { Active = new DxCmdConfig(false) };
		}

		public static async Task<int> WriteConfig()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				await File.WriteAllTextAsync(FilePath, JsonConvert.SerializeObject(Context.Config, Formatting.Indented, new EnumToStringConverter()));
				return 0;
			}
			catch (Exception exc)
			{
				Utils.WriteError(exc);
				return 1;
			}
		}
	}

	/// <summary>
	/// One connection of the CLI: the node it talks to, its port and product.
	/// </summary>
	internal class DxCmdConfig
	{
		public string Target { get; set; }

		public int DxlPort { get; set; }

		public Product ProductName { get; set; }

		/// <summary>
		/// blank leaves the fields unset; otherwise the connection is the local node's.
		/// </summary>
		public DxCmdConfig(bool blank)
		{
			if (!blank)
			{
				Target = "localhost";
				DxlPort = 7980;
				ProductName = Product.All;
			}
		}

		public static Product ParseProduct(string value)
		{
			if (Enum.TryParse(value, true, out Product product) && Enum.IsDefined(product))
			{
				return product;
			}
			throw new ArgumentException($"Unknown product '{value}'. Must be one of: {string.Join(", ", Enum.GetNames<Product>())}");
		}

		public override bool Equals(object obj)
		{
			return obj is DxCmdConfig other && string.Equals(Target, other.Target, StringComparison.OrdinalIgnoreCase) && DxlPort == other.DxlPort && ProductName == other.ProductName;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Target?.ToLower(), DxlPort, ProductName);
		}
	}
}
