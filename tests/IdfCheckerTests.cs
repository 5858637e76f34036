/*
 * IdfChecker.FindSolutions without and with a callback, against the stand-in's data.
 */
using IXVEVO.SSF.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IXVEVO.SSF.Controllers.IdfClient.Tests
{
	/// <summary>
	/// Runs IdfChecker.FindSolutions against a file URI for the data directory, so the searches
	/// read the JSON files directly and the loopback server is never started here. One test expects
	/// instances that differ only in case to merge into a single lowercased result and an unknown
	/// instance to be dropped. Another uses a callback and expects every document, whether returned
	/// or reported in progress, to belong to its own instance. The last passes a cancel flag that
	/// is always true and expects no documents.
	/// </summary>
	public class IdfCheckerTests
	{
		private static readonly string DataUri = new Uri(TestServer.DataDirectory).AbsoluteUri;

		private static IdfClientParams Params(params string[] instances)
		{
			return new IdfClientParams { Services = new[] { "sfs" }, ProductInstances = instances.Select(i => new ProductInstance(i)).ToArray() };
		}

		private static string InstanceOf(SfsResult sfs)
		{
			// Relies on each description in the data files ending with the instance it belongs to,
			// so a document can be traced back to the search that found it.
			return sfs.Description.Split(' ').Last();
		}

		[Fact]
		public void WithoutCallbackEachKnownInstanceGivesItsDocuments()
		{
			// Lists the same instance twice in different case, with an unknown instance between
			// them.
			var results = new IdfChecker(DataUri).FindSolutions(Params("PRINTER-A100-SN0001", "unknown-instance", "scanner-c300-sn0003", "printer-a100-sn0001"));

			// Expects one lowercased result per known instance, in the order first given, and none
			// for unknown-instance.
			Assert.Equal(new[] { "printer-a100-sn0001", "scanner-c300-sn0003" }, results.Select(r => r.ProductInstance));
			Assert.Equal(new[] { "sfs-101", "sfs-102" }, results[0].SfsResult.Select(s => s.Id));
			Assert.Equal("high", results[0].SfsResult[0].Signature.Severity);
			Assert.Equal("2.3", results[0].SfsResult[0].Signature.Properties["firmware"]);
			// The scanner instance has three Sfs documents in the data.
			Assert.Equal(3, results[1].SfsResult.Count);
		}

		[Fact]
		public void WithCallbackEachResultAndCallCarriesItsOwnInstance()
		{
			var calls = new List<Tuple<int, IdfClientResult>>();
			// Calls can come from more than one search thread at once, so the list is locked.
			var checker = new IdfChecker(DataUri, (percentage, time, result) => { lock (calls) calls.Add(Tuple.Create(percentage, (IdfClientResult)result)); });

			var results = checker.FindSolutions(Params("printer-a100-sn0001", "scanner-c300-sn0003"));

			Assert.Equal(2, results.Count);
			Assert.All(results, r => Assert.All(r.SfsResult, s => Assert.Equal(r.ProductInstance, InstanceOf(s))));
			// Turns each call that carries an IdfClientResult into pairs of that result's instance
			// and each document it reports, rebuilt as SfsResult.
			var found = calls.Where(c => c.Item2 != null).SelectMany(c => c.Item2.JsonResult.Solutions.SelectMany(s => s.Value), (c, d) => Tuple.Create(c.Item2.JsonResult.ProductInstance, new SfsResult(d))).ToList();
			Assert.NotEmpty(found);
			Assert.All(found, f => Assert.Equal(f.Item1, InstanceOf(f.Item2)));
			// Expects one success call per instance, and the last call to report 100 percent.
			Assert.Equal(2, calls.Count(c => c.Item2?.Status == "CompleteSuccess"));
			Assert.Equal(100, calls.Last().Item1);
		}

		[Fact]
		public void CancelFlagReachesTheSearches()
		{
			// A cancel flag that is always true stops the search before any document is read.
			var checker = new IdfChecker(DataUri, false, (percentage, time, result) => { }, false, () => true);

			var results = checker.FindSolutions(Params("printer-a100-sn0001"));

			Assert.Empty(Assert.Single(results).SfsResult);
		}
	}
}
