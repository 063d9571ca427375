using DORLERIA.Security.Data;

namespace Security
{
    /// <summary>
    /// A credential that knows the parameters it was opened with, so a session can open it again.
    /// </summary>
    public interface ICredential
    {
        CredentialParameters Parameters { get; }
    }
}
