namespace Common
{
    /// <summary>
    /// Marks an enum whose numbers are stored: its values must never be renumbered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class PersistedEnumValuesAttribute : Attribute
    {
    }
}
