namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Holds the kind attribute text of a manifest service element.
    /// </summary>
    public class ServiceDescriptor
    {
        public string ServiceKind;
    }
}
