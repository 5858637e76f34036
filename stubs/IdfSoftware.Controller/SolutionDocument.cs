/*
 * Stand-in for the outside IdfSoftware.Controller library: one found solution document and its
 * signature, named as the IdfClient code reads them.
 */
using System.Collections.Generic;

namespace IdfSoftware.Controller
{
	public class SolutionDocument
	{
		public string Id { get; set; }
		public string CollectionId { get; set; }
		public DocumentSignature Signature { get; set; }
		public string CC { get; set; }
		public string LC { get; set; }
		public string DocumentDisclosure { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string Created { get; set; }
		public string ContentUpdated { get; set; }
		public string Uri { get; set; }
		public string UriType { get; set; }
		public string SolutionType { get; set; }
	}

	public class DocumentSignature
	{
		public string Id { get; set; }
		public string Client { get; set; }
		public string Severity { get; set; }
		public Dictionary<string, string> Properties { get; set; }
	}
}
