/*
 * Carries a status, event details and per-product solutions for IdfChecker's callback.
 */
namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class IdfClientResult
	{
		public string Status { get; set; }
		public string EventDetails { get; set; }
		public ProductSolutionResult JsonResult { get; set; }
	}
}
