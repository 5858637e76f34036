/*
 * An example for callers of IdfChecker: searches the given product instances once without a
 * callback and prints each result's documents, then once with a callback and prints each
 * percentage and status.
 * Usage: IdfCheckerExample.exe <environment url> <instance> [<instance> ...]
 */
using IXVEVO.SSF.Common;
using System;
using System.Linq;

namespace IXVEVO.SSF.Controllers.IdfClient.Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var idfClientParams = new IdfClientParams
			{
				Services = new[] { "Sfs" },
				ProductInstances = args.Skip(1).Select(a => new ProductInstance(a)).ToArray()
			};

			foreach (var result in new IdfChecker(args[0]).FindSolutions(idfClientParams))
			{
				Console.WriteLine(result.ProductInstance);
				foreach (var sfs in result.SfsResult)
				{
					Console.WriteLine($"\t{sfs.Id}: {sfs.Title}");
				}
			}

			var checker = new IdfChecker(args[0], (percentage, time, result) =>
			{
				var clientResult = result as IdfClientResult;
				Console.WriteLine($"{percentage}% {clientResult?.JsonResult.ProductInstance} {clientResult?.Status ?? result}");
			});
			checker.FindSolutions(idfClientParams);
		}
	}
}
