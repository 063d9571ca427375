namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// A relation (such as "HonoredBy") to another publication or item.
    /// </summary>
    public class PublicationReference
    {
        public string Relation;
        public string PublicationIdentifier;
    }
}
