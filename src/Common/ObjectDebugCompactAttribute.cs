namespace Common
{
    /// <summary>
    /// Asks debug output to show the type in one line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ObjectDebugCompactAttribute : Attribute
    {
    }
}
