/*
 * An SfsResult built from a dictionary of named values, and the Sfs list of an
 * IdfCheckedResult built from dictionaries or from documents without a signature.
 */
using IdfSoftware.Controller;
using System.Collections.Generic;
using Xunit;

namespace IXVEVO.SSF.Controllers.IdfClient.Tests
{
	/// <summary>
	/// Builds SfsResult from dictionaries of loosely typed values, and builds IdfCheckedResult from
	/// Sfs lists that hold either dictionaries or SolutionDocument objects, with or without a
	/// signature.
	/// </summary>
	public class SfsResultTests
	{
		[Fact]
		public void DictionaryGivesValuesAndSignature()
		{
			// Keys such as "cc" and "id" differ in case from the properties and are still expected
			// to match.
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
			// Created was given as a number and is expected to come out null.
			Assert.Null(result.Created);
			Assert.Equal("sig-1", result.Signature.Id);
			Assert.Equal("high", result.Signature.Severity);
			// The double 2.3 is expected to come out as the string "2.3".
			Assert.Equal("2.3", result.Signature.Properties["firmware"]);
		}

		[Fact]
		public void CheckedResultReadsDictionaryDocuments()
		{
			var sfs = new List<object> { new Dictionary<string, object> { ["Id"] = "sfs-1", ["Signature"] = new Dictionary<string, object> { ["Id"] = "sig-1" } } };

			// Dictionaries under the "Sfs" key are read in the same way as documents.
			var result = Assert.Single(new IdfCheckedResult("a", new Dictionary<string, List<object>> { ["Sfs"] = sfs }).SfsResult);

			Assert.Equal("sfs-1", result.Id);
			Assert.Equal("sig-1", result.Signature.Id);
		}

		[Fact]
		public void CheckedResultKeepsADocumentWithoutSignature()
		{
			var sfs = new List<object> { new SolutionDocument { Id = "sfs-1" } };

			var result = Assert.Single(new IdfCheckedResult("a", new Dictionary<string, List<object>> { ["Sfs"] = sfs }).SfsResult);

			Assert.Equal("sfs-1", result.Id);
			// A document with no signature is kept, and its Signature stays null.
			Assert.Null(result.Signature);
		}
	}
}
