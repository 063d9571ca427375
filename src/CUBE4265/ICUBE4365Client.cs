using System;
using System.Threading.Tasks;
using CUBE4265.Data;

namespace CUBE4265
{
	/// <summary>
	/// A client of a CUBE4365 repository: status, manifest, attach and query.
	/// </summary>
	public interface ICUBE4365Client
	{
		string Location { get; set; }

		/// <summary>
		/// Who the client speaks for; a security context, or null for anonymous access.
		/// </summary>
		object Credential { get; set; }

		Task<StatusResponse> Status(object parameters);

		Task<ManifestResponse> Manifest(ManifestRequest request);

		Task<AttachResponse> Attach(byte[] anchor, AttachParameters[] attachments);

		Task<QueryResponse> Query(QueryRequest request);
	}
}
