using System;

namespace DxCmd
{
	/// <summary>
	/// The product a connection talks to; commands are offered per product.
	/// </summary>
	internal enum Product
	{
		All,
		Clusterd
	}

	/// <summary>
	/// Marks a command factory with the product whose connections offer the command.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	internal class ProductsAttribute : Attribute
	{
		public readonly Product Product;

		public ProductsAttribute(Product product)
		{
			Product = product;
		}
	}
}
