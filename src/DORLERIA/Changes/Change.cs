namespace DORLERIA.Changes
{
    /// <summary>
    /// One item of a change set: a folder with its elements, or a file with its content.
    /// </summary>
    public class Change
    {
        public string Name;

        public Template Kind;

        public List<Change> Elements = new List<Change>();

        public IStreamContent Content;

        public ChangeRecord R;

        public override string ToString()
        {
            return Kind + " " + Name;
        }

        public bool IsFile()
        {
            return Kind == Template.file;
        }

        /// <summary>
        /// A change of a visible kind whose name does not start with a dot.
        /// </summary>
        public bool IsUserVisible()
        {
            return Kind.IsUserVisible() && !(Name ?? string.Empty).StartsWith(".");
        }

        /// <summary>
        /// The chain of folders named by the path, the innermost holding this change; the
        /// outermost is returned. No path gives the change itself.
        /// </summary>
        public Change PrependPath(IEnumerable<string> path)
        {
            Change result = this;
            foreach (string name in (path ?? Enumerable.Empty<string>()).Reverse())
            {
                result = new Change { Name = name, Kind = Template.directory, Elements = { result } };
            }
            return result;
        }

        /// <summary>
        /// The element below this change that the path names, or null; an empty path gives the
        /// change itself.
        /// </summary>
        public Change ExtractChange(IEnumerable<string> path)
        {
            Change result = this;
            foreach (string name in path)
            {
                result = result.Elements.FirstOrDefault(e => e.Name == name);
                if (result == null)
                {
                    break;
                }
            }
            return result;
        }

        public Change ExtractChange(string path)
        {
            return ExtractChange(PathBuilder.Parse(path));
        }
    }
}
