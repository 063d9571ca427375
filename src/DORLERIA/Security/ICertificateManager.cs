using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// The security contexts a workspace knows, by user name.
    /// </summary>
    public interface ICertificateManager
    {
        ISecurityContext LookupContext(string name, bool promptIfNecessary = false);

        ISecurityContext RegisterContext(ISecurityContext security);

        IEnumerable<ISecurityContext> Contexts { get; }
    }
}
