using DORLERIA.Publications.Data;
using Security.Context;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Takes publications out of the repositories they were bound in.
    /// </summary>
    public class DetachTask
    {
        private readonly List<PublicationResult> _publications = new List<PublicationResult>();

        public DetachTask(ISecurityContext security)
        {
            Security = security;
        }

        public ISecurityContext Security { get; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public DetachTask WithPublications(IEnumerable<PublicationResult> publications)
        {
            _publications.AddRange(publications);
            return this;
        }

        public Task<PublicationResultCollection> Start()
        {
            throw new NotSupportedException("E5399-01: DetachTask.Start not yet joined.");
        }
    }
}
