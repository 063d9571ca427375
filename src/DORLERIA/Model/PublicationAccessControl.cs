namespace DORLERIA.Model
{
    /// <summary>
    /// Permission entries in document order; the list is empty, never null, when there are none.
    /// </summary>
    public class PublicationAccessControl
    {
        public List<PublicationACEntry> Entries = new List<PublicationACEntry>();
    }
}
