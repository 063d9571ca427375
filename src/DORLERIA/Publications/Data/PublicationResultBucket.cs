namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// One binding of a publication, with the publication it belongs to.
    /// </summary>
    public class PublicationResultBucket
    {
        public PublicationResult Publication;

        public PublicationBinding Binding;
    }
}
