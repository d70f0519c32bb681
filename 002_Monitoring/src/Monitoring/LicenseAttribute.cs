/***************************************************************************/

using System;

namespace Monitoring
{
	sealed class LicenseAttribute : Attribute
	{
		public string Product;
		public DateTime ExpiryDate;
		public string Licensee;
		public bool IsLimited;
		public bool IsEvaluation;
		public bool IsEnterprise;
		/// <summary>
		/// A year of zero or less leaves ExpiryDate at DateTime.MinValue; otherwise year, month and
		/// day must form a valid date or the DateTime constructor throws.
		/// </summary>
		public LicenseAttribute(string product,int year,int month,int day,string licensee) {
			this.Product = product;
			ExpiryDate = DateTime.MinValue;
			this.Licensee = licensee;
			if (year > 0)
				ExpiryDate = new DateTime(year,month,day);
			// Every product name except the two compared here counts as limited, and this
			// constructor always sets IsEvaluation to false.
			IsLimited = product != "DxOdyssey" && product != "DxPlus";
			IsEvaluation = false;
			this.IsEnterprise = product == "DxEnterprise";
		}
	}
}
