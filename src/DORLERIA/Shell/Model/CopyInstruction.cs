using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Copies each source, a file or a folder with all it holds, into the Destination folder
    /// under its own name.
    /// </summary>
    public class CopyInstruction : InstructionBase
    {
        public List<PathSpecModel> Sources = new List<PathSpecModel>();

        public PathSpecModel Destination;

        public override Task ExecuteAsync(IInstructionContext context)
        {
            ICollectionManager collections = context.Collections;
            // Both are checked before anything is read, so an empty Sources list fails instead of
            // copying nothing.
            if (Destination == null || Sources.Count == 0)
            {
                throw new ArgumentException("E5305-20: Copy needs Sources and a Destination.");
            }
            ChangeSet cset = ChangeSetFactory.CreateChangeSet();
            foreach (PathSpecModel source in Sources)
            {
                // A missing source throws before the single write below, so none of the sources is
                // copied.
                Change stats = collections.GetStats(out _, source.Path)
                    ?? throw new FileNotFoundException("E5305-21: copy source " + source + " was not found.");
                // A folder is replaced by its whole tree, read with no depth limit, so everything
                // it holds goes along.
                if (!stats.IsFile())
                {
                    stats = new Change
                    {
                        Name = stats.Name,
                        Kind = Template.directory,
                        Elements = collections.Read(new ReadOptions(source.Path) { MaximumDepth = int.MaxValue }).Elements
                    };
                }
                cset.WithElement(stats);
            }
            // One write for all sources, each placed under Destination by its own name.
            collections.Write(cset.PrependPath(Destination.Path));
            return Task.CompletedTask;
        }
    }
}
