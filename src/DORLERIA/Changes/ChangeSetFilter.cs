namespace DORLERIA.Changes
{
    /// <summary>
    /// True keeps the change and goes on into its elements; false leaves it out.
    /// </summary>
    public delegate bool ChangeSetFilter(ChangeSetFilterArgs args);
}
