/*
 * One cached scan state: a percentage, the time it was stored and the result.
 */
using System;

namespace IXVEVO.SSF.Common
{
	public class ScanResult
	{
		public int Percentage { get; set; }
		public DateTime Time { get; set; }
		public object Result { get; set; }
	}
}
