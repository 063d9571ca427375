namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Keywords read from a manifest set only Text; both flags stay false.
    /// </summary>
    public class ManifestKeyword
    {
        public string Text;

        public bool IsImplicit;

        public bool IsCaseSensitive;
    }
}
