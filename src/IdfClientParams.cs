/*
 * Holds a scan request's services, product instances and optional timeout, and builds its cache
 * key.
 */
using IXVEVO.SSF.Common;
using System.Linq;

namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class IdfClientParams
	{
		public string[] Services { get; set; }
		public ProductInstance[] ProductInstances { get; set; }
		[OptionalParameter]
		public int Timeout { get; set; }

		/// <summary>
		/// Joins the filtered services and the instance keys with no separator, e.g. services Sfs
		/// and Compressor with instance keys a and b give sfsab.
		/// </summary>
		public string GetKey()
		{
			var services = FilterNonCachedServices();
			var productInstances = ProductInstances.Select(x => x.BuildCacheKey()).ToArray();
			return $"{string.Join("", services)}{string.Join("", productInstances)}";
		}

		/// <summary>
		/// Filters out compressor because it is something we do not cache given the nature of the data
		/// </summary>
		public string[] FilterNonCachedServices()
		{
			// An empty array is returned as it is; otherwise lowercasing and sorting make the key
			// independent of case and order.
			if (!Services.Any())
			{
				return Services;
			}
			return Services.Select(x => x.ToLower()).Where(x => x != "compressor").OrderBy(x => x).ToArray();
		}
	}
}
