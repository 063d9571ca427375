using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    public static class PublicationResultExpander
    {
        /// <summary>
        /// A bucket for each binding of each publication, in order.
        /// </summary>
        public static IEnumerable<PublicationResultBucket> GetBuckets(IEnumerable<PublicationResult> publications)
        {
            return publications.SelectMany(p => p.Bindings.Select(b => new PublicationResultBucket { Publication = p, Binding = b }));
        }
    }
}
