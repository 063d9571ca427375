using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// The contexts a workspace knows, in memory. A name is a qualified user name or a common
    /// name; for a common name the context registered last wins.
    /// </summary>
    public class DORLERIACertificateManager : ICertificateManager
    {
        private readonly List<ISecurityContext> _contexts = new List<ISecurityContext>();

        public ISecurityContext LookupContext(string name, bool promptIfNecessary = false)
        {
            lock (_contexts)
            {
                return _contexts.LastOrDefault(c => string.Equals(c.UserName, name, StringComparison.OrdinalIgnoreCase))
                    ?? _contexts.LastOrDefault(c => string.Equals(c.CommonName, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public ISecurityContext RegisterContext(ISecurityContext security)
        {
            lock (_contexts)
            {
                _contexts.RemoveAll(c => string.Equals(c.UserName, security.UserName, StringComparison.OrdinalIgnoreCase));
                _contexts.Add(security);
            }
            return security;
        }

        public IEnumerable<ISecurityContext> Contexts
        {
            get
            {
                lock (_contexts)
                {
                    return _contexts.ToArray();
                }
            }
        }
    }
}
