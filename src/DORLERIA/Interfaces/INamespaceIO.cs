using DORLERIA.Changes;

namespace DORLERIA.Interfaces
{
    public interface INamespaceIO
    {
        /// <summary>
        /// The elements below the options' Path, to their MaximumDepth.
        /// </summary>
        ChangeSet Read(ReadOptions options);

        /// <summary>
        /// Writes the change set; origin names where it comes from, so that it is not sent back
        /// there.
        /// </summary>
        ChangeSet Write(ChangeSet cset, object origin = null);
    }
}
