namespace Common
{
    /// <summary>
    /// A list of types that belong together, such as those an interface may exchange.
    /// </summary>
    public interface ITypeSet
    {
        IEnumerable<Type> GetTypes();
    }
}
