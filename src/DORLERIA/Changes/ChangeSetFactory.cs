namespace DORLERIA.Changes
{
    public static class ChangeSetFactory
    {
        public static ChangeSet CreateChangeSet()
        {
            return new ChangeSet { ChangeTime = DateTime.UtcNow };
        }

        public static Change File(string name, IStreamContent content)
        {
            return new Change { Name = name, Kind = Template.file, Content = content };
        }

        /// <summary>
        /// The folders the path names, one in the other; the outermost is returned.
        /// </summary>
        public static Change Directory(string path)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            if (names.Length == 0)
            {
                throw new ArgumentException("E5322-01: directory name required.");
            }
            return new Change { Name = names[names.Length - 1], Kind = Template.directory }.PrependPath(names.Take(names.Length - 1));
        }
    }
}
