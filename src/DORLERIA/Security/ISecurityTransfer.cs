using DORLERIA.Security.Data;
using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// A credential with its key as bytes that another device can open.
    /// </summary>
    public interface ISecurityTransfer
    {
        Task<byte[]> Export(ISecurityContext security, SecurityExportParameters parameters);
    }
}
