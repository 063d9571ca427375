namespace Common
{
    /// <summary>
    /// Marks an interface whose implementation the object factory finds among the loaded
    /// assemblies.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ObjectFactoryAttribute : Attribute
    {
    }
}
