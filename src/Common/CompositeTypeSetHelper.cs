namespace Common
{
    public static class CompositeTypeSetHelper
    {
        /// <summary>
        /// The set's own types, then those of each type set it holds, each type once.
        /// </summary>
        public static IEnumerable<Type> GetAllTypes(ICompositeTypeSet set)
        {
            return set.GetAdditionalTypes().Concat(set.GetTypeSets().SelectMany(s => s.GetTypes())).Distinct();
        }
    }
}
