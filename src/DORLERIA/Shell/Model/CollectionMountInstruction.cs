using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Manifest;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Mounts a collection in the workspace at MountPath; CreateIf makes an empty one when the
    /// workspace has none. With Repositories, the collection is kept in step with them.
    /// </summary>
    public class CollectionMountInstruction : InstructionBase
    {
        public string CollectionURI;

        public string MountPath;

        public bool IsPersistent = true;

        public bool CreateIf;

        public List<IRepositoryLocator> Repositories = new List<IRepositoryLocator>();

        /// <summary>
        /// With repositories, the master must know the collection, else CreateIf records it
        /// there; what the repository has is then pulled into the mounted collection.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext context)
        {
            DORLERIAWorkspace workspace = context.Collections.GetService<DORLERIAWorkspace>();
            if (!Repositories.Any(r => r != null))
            {
                workspace.Mount(CollectionURI, MountPath, IsPersistent, CreateIf, null);
                return;
            }
            CollectionReplication replication = new CollectionReplication(CollectionURI, Repositories, context.GetSecurity(null, false));
            bool exists = await replication.ReadRecord() != null;
            if (!exists && !CreateIf)
            {
                throw new FileNotFoundException("E5318-02: collection " + CollectionURI + " is not in repository " + replication.MasterRepository.Location.Quote() + ".");
            }
            ICollectionManagerEntry entry = workspace.Mount(CollectionURI, MountPath, IsPersistent, true, replication);
            if (!exists)
            {
                await replication.Create(entry.Manifest?.Template ?? ManifestKind.Unspecified);
            }
            foreach (ChangeSet cset in await replication.Pull())
            {
                entry.FS.IO.Write(cset, replication);
            }
        }
    }
}
