namespace DORLERIA.Messages.Data
{
    /// <summary>
    /// A posting, as <c>~/&lt;Base32 content key&gt;</c> in the workspace.
    /// </summary>
    public class PostingResult
    {
        public string WorkspaceURI;
    }
}
