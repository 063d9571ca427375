namespace CFS.Commands.Workspace
{
    /// <summary>
    /// Both fields are plain strings and may be null.
    /// </summary>
    public class ActionCommandDescriptor
    {
        public string Identifier;
        public string DebugTag;
    }
}
