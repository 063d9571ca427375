namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Results starts as an empty list, never null.
    /// </summary>
    public class PublicationResultCollection
    {
        public List<PublicationResult> Results = new List<PublicationResult>();
    }
}
