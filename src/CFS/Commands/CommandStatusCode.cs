namespace CFS.Commands
{
    /// <summary>
    /// Member names are lower case, so their ToString text is lower case too.
    /// </summary>
    public enum CommandStatusCode
    {
        completed,
        failed,
    }
}
