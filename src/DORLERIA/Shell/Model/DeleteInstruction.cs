using DORLERIA.Collections;
using DORLERIA.Publications;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Deletes the file or folder at Path; at a collection's root the collection is unmounted.
    /// RecallIf also takes a published item out of its repositories.
    /// </summary>
    public class DeleteInstruction : InstructionBase
    {
        public bool RecallIf;

        public PathSpecModel Path;

        public override async Task ExecuteAsync(IInstructionContext context)
        {
            DORLERIAWorkspace workspace = context.Collections.GetService<DORLERIAWorkspace>();
            if (Path == null)
            {
                throw new ArgumentException("E5305-22: Delete needs a Path.");
            }
            if (RecallIf)
            {
                IPublicationManifest manifest = (await workspace.ManifestCache.GetEntry(Path.Path)).Manifest;
                if (manifest != null && manifest.Publications.Any())
                {
                    await new DetachTask(context.GetSecurity(null, true)).WithPublications(manifest.Publications).Start();
                }
            }
            workspace.Delete(Path.Path);
        }
    }
}
