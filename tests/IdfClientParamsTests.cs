/*
 * The cache key, and how Controller fills IdfClientParams from a query string.
 */
using IXVEVO.SSF.Common;
using System;
using Xunit;

namespace IXVEVO.SSF.Controllers.IdfClient.Tests
{
	/// <summary>
	/// Checks IdfClientParams.GetKey and the query parsing that IdfClientController inherits from
	/// Controller. The static constructor starts the test server so the settings exist.
	/// </summary>
	public class IdfClientParamsTests
	{
		static IdfClientParamsTests()
		{
			Assert.NotNull(TestServer.Uri);
		}

		private static IdfClientParams Params(string[] services, params string[] instances)
		{
			return new IdfClientParams { Services = services, ProductInstances = Array.ConvertAll(instances, i => new ProductInstance(i)) };
		}

		[Fact]
		public void KeyIgnoresCaseOrderAndCompressor()
		{
			var key = Params(new[] { "Sfs", "Compressor", "Ledm" }, "A100", "b200").GetKey();

			// Expects the services lowercased and sorted with Compressor left out, followed by the
			// lowercased instances.
			Assert.Equal("ledmsfsa100b200", key);
			Assert.Equal(key, Params(new[] { "LEDM", "sfs" }, "a100", "B200").GetKey());
		}

		[Fact]
		public void QueryFillsParamsAndRefusesMissingOrBadValues()
		{
			// Names match in any case and the leading ? is dropped. %2F is not decoded, and
			// productInstances is split on commas.
			var controller = new IdfClientController("?SERVICES=Sfs,Ledm&productInstances=a%2Fb,c", new MemoryCache<ScanResult>(), null);

			Assert.Equal(new[] { "Sfs", "Ledm" }, controller.Param.Services);
			Assert.Equal("a%2Fb", controller.Param.ProductInstances[0].ToString());
			// Timeout is absent from the query, so it keeps its default.
			Assert.Equal(100, controller.Param.Timeout);
			// An empty value counts as missing, and ParamName holds the property's own name.
			var missing = Assert.Throws<ArgumentException>(() => new IdfClientController("services=Sfs&productInstances=", new MemoryCache<ScanResult>(), null));
			Assert.Equal("ProductInstances", missing.ParamName);
			// "soon" fails int.Parse, so the FormatException is rethrown as an ArgumentException.
			var bad = Assert.Throws<ArgumentException>(() => new IdfClientController("services=Sfs&productInstances=a&timeout=soon", new MemoryCache<ScanResult>(), null));
			Assert.Equal("Timeout", bad.ParamName);
		}
	}
}
