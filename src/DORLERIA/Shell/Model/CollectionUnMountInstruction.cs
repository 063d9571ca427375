using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Takes the collections mounted at the paths out of the workspace; their files stay.
    /// </summary>
    public class CollectionUnMountInstruction : InstructionBase
    {
        public List<PathSpecModel> FileNames = new List<PathSpecModel>();

        public override Task ExecuteAsync(IInstructionContext context)
        {
            DORLERIAWorkspace workspace = context.Collections.GetService<DORLERIAWorkspace>();
            foreach (PathSpecModel path in FileNames)
            {
                workspace.Unmount(path.Path);
            }
            return Task.CompletedTask;
        }
    }
}
