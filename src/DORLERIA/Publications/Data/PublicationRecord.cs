namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Where a publication header was found: the repository, the anchor and the time it was
    /// attached there.
    /// </summary>
    public class PublicationRecord
    {
        public string RepositoryLocation;

        public byte[] AnchorKey;

        public DateTime UpdateTime;
    }
}
