namespace DORLERIA.Changes
{
    public class ChangeSetFilterArgs
    {
        public Change Change;

        /// <summary>
        /// The names from the change set's root down to the change, its own name included.
        /// </summary>
        public string[] Path;
    }
}
