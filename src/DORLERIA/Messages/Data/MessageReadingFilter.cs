namespace DORLERIA.Messages.Data
{
    /// <summary>
    /// A message field and the value it must have.
    /// </summary>
    public class MessageReadingFilter
    {
        public string Property;

        public string Value;
    }
}
