/*
 * Carries the status, event details and product solution that IdfClientController stores as a scan
 * result.
 */
namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class IdfResult
	{
		public string Status { get; set; }
		public string EventDetails { get; set; }
		public ProductSolution JsonResult { get; set; }
	}
}
