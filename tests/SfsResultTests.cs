/*
 * Job 6: an SfsResult built from a dictionary of named values.
 */
using System.Collections.Generic;
using Xunit;

namespace IXVEVO.SSF.Controllers.IdfClient.Tests
{
	public class SfsResultTests
	{
		[Fact]
		public void DictionaryGivesValuesAndSignature()
		{
			var result = new SfsResult(new Dictionary<string, object>
			{
				["Id"] = "sfs-1",
				["cc"] = "us",
				["Title"] = "Firmware update",
				["Created"] = 2026,
				["Signature"] = new Dictionary<string, object>
				{
					["id"] = "sig-1",
					["Severity"] = "high",
					["Properties"] = new Dictionary<string, object> { ["firmware"] = 2.3 },
				},
			});

			Assert.Equal("sfs-1", result.Id);
			Assert.Equal("us", result.CC);
			Assert.Equal("Firmware update", result.Title);
			Assert.Null(result.Created);
			Assert.Equal("sig-1", result.Signature.Id);
			Assert.Equal("high", result.Signature.Severity);
			Assert.Equal("2.3", result.Signature.Properties["firmware"]);
		}
	}
}
