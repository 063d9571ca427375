namespace Common
{
    /// <summary>
    /// A type set made of other type sets and types of its own.
    /// </summary>
    public interface ICompositeTypeSet : ITypeSet
    {
        IEnumerable<Type> GetAdditionalTypes();

        IEnumerable<ITypeSet> GetTypeSets();
    }
}
