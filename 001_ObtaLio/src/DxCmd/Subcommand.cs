using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Linq;
using System.Reflection;

namespace DxCmd
{
	/// <summary>
	/// A command group of the CLI; its children come from factories marked with the products they serve.
	/// </summary>
	internal class Subcommand : Command
	{
		internal Subcommand(string name, string description) : base(name, description)
		{
		}

		/// <summary>
		/// The full command line up to this command, e.g. "clusterd config export".
		/// </summary>
		public string CommandContext
		{
			get
			{
				Command parent = Parents.OfType<Command>().FirstOrDefault();
				string prefix = parent is Subcommand subcommand ? subcommand.CommandContext : parent?.Name;
				return prefix == null ? Name : prefix + " " + Name;
			}
		}

		/// <summary>
		/// Adds the command of each factory whose [Products] names the active connection's product.
		/// </summary>
		protected void AddRange(IEnumerable<Func<Subcommand>> factories)
		{
			Product active = Context.Config.Active.ProductName;
			foreach (Func<Subcommand> factory in factories)
			{
				ProductsAttribute products = factory.Method.GetCustomAttribute<ProductsAttribute>();
				if (products == null || products.Product == Product.All || active == Product.All || products.Product == active)
				{
					Add(factory());
				}
			}
		}
	}
}
