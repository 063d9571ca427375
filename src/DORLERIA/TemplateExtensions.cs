using DORLERIA.Changes;

namespace DORLERIA
{
    /// <summary>
    /// Only root and directory count as containers; file is user-visible but holds nothing.
    /// </summary>
    public static class TemplateExtensions
    {
        public static bool IsContainer(this Template kind)
        {
            return kind == Template.root || kind == Template.directory;
        }

        public static bool IsUserVisible(this Template kind)
        {
            return kind == Template.root || kind == Template.directory || kind == Template.file;
        }
    }
}
