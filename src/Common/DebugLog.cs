/*
 * Writes timestamped log lines to standard error; IsDebug comes from the Debug appSetting.
 */
using System;

namespace IXVEVO.SSF.Common
{
	public static class DebugLog
	{
		public static bool IsDebug => bool.TryParse(SsfConfigurationManager.AppSettings["Debug"], out var debug) && debug;

		public static void LogDebugMessage(string message)
		{
			Console.Error.WriteLine($"{DateTime.UtcNow:O} {message}");
		}

		/// <summary>
		/// Logs the entry assembly, this assembly and the product version on one line, timestamped
		/// when withTimestamp is true.
		/// </summary>
		public static void LogWithProductInfo(string entryAssembly, string assembly, string productVersion, bool withTimestamp)
		{
			var message = $"Entry assembly: {entryAssembly}, assembly: {assembly}, product version: {productVersion}";
			if (withTimestamp)
			{
				LogDebugMessage(message);
			}
			else
			{
				Console.Error.WriteLine(message);
			}
		}
	}
}
