using DORLERIA.Changes;

namespace DORLERIA.Manifest
{
    public class ManifestEntry : IManifestEntry
    {
        public IPublicationManifest Manifest { get; set; }

        public Change Self { get; set; }

        public string[] Path { get; set; }

        /// <summary>
        /// Self is the only element; without a change record the time is DateTime's default.
        /// </summary>
        public ChangeSet ChangeSet => new ChangeSet { ChangeTime = Self.R?.ChangeTime ?? default }.WithElement(Self);

        public object Source { get; set; }

        public ICollectionManager Parent { get; set; }

        public override string ToString()
        {
            return GetType().Name + " /" + string.Join("/", Path);
        }

        /// <summary>
        /// The content of one of the item's files; a missing one throws FileNotFoundException.
        /// </summary>
        public Task<Stream> ReadContent(string fileName)
        {
            Change file = Self.ExtractChange(fileName);
            // A missing file and one with no content, such as a folder, both throw.
            if (file?.Content == null)
            {
                throw new FileNotFoundException("E5324-07: " + fileName + " was not found in /" + string.Join("/", Path) + ".");
            }
            return Task.FromResult(file.Content.OpenRead());
        }
    }
}
