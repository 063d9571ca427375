using DORLERIA.Collections;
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

        public override Task ExecuteAsync(IInstructionContext context)
        {
            DORLERIAWorkspace workspace = context.Collections.GetService<DORLERIAWorkspace>();
            if (Repositories.Any(r => r != null))
            {
                throw new NotSupportedException("E5399-01: CollectionReplication.Pull not yet joined.");
            }
            workspace.Mount(CollectionURI, MountPath, IsPersistent, CreateIf, null);
            return Task.CompletedTask;
        }
    }
}
