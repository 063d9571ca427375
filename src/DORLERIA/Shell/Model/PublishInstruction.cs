using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Publishes the folder WorkingDirectory with a manifest of the Kind made from the fields:
    /// to its repositories (the default one when none is given), then to the publishers. Sets
    /// PublicationIdentifier.
    /// </summary>
    public class PublishInstruction : InstructionBase
    {
        private readonly List<IRepositoryLocator> _repositories = new List<IRepositoryLocator>();

        private readonly List<IRepositoryLocator> _publishers = new List<IRepositoryLocator>();

        private readonly List<string> _includes = new List<string>();

        public ManifestKind Kind;

        public string DisplayName;

        public string Description;

        public string LogoURI;

        public string MainContentURI;

        public string RevenueAccountURI;

        public bool EnableComments;

        public List<string> Keywords;

        public string MessageIntent;

        public List<PublicationReference> References;

        public PathSpecModel WorkingDirectory;

        public SharingGroup Participants = new SharingGroup();

        public string PublicationIdentifier;

        public PublishInstruction WithRepository(IRepositoryLocator repository)
        {
            return WithRepositories(new[] { repository }, false);
        }

        public PublishInstruction WithRepository(string uri)
        {
            return WithRepository(uri, false);
        }

        /// <summary>
        /// A null or blank URI adds nothing.
        /// </summary>
        public PublishInstruction WithRepository(string uri, bool publisher)
        {
            return WithRepositories(new[] { RepositoryManager.Lookup(uri) }, publisher);
        }

        public PublishInstruction WithRepositories(IEnumerable<IRepositoryLocator> repositories, bool publisher)
        {
            List<IRepositoryLocator> list = publisher ? _publishers : _repositories;
            list.AddRange(repositories.Where(r => r != null && !list.Contains(r)));
            return this;
        }

        public PublishInstruction WithPublishers(IEnumerable<string> uris)
        {
            return WithRepositories((uris ?? Enumerable.Empty<string>()).Select(RepositoryManager.Lookup), true);
        }

        /// <summary>
        /// A file of WorkingDirectory that goes with the manifest.
        /// </summary>
        public PublishInstruction WithIncludeFile(string name)
        {
            _includes.Add(name);
            return this;
        }

        public override Task ExecuteAsync(IInstructionContext context)
        {
            throw new NotSupportedException("E5399-01: PublishInstruction.ExecuteAsync not yet joined.");
        }
    }
}
