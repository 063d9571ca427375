namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// A workspace path as an instruction is given it.
    /// </summary>
    public class PathSpecModel
    {
        public string[] Path;

        /// <summary>
        /// The path was given without its leading <c>/</c>; the shell has no current folder, so
        /// it names the same place.
        /// </summary>
        public bool IsRelative;

        public PathSpecModel(string spec, bool relative = false)
            : this(PathBuilder.Parse(spec).ToArray())
        {
            IsRelative = relative;
        }

        public PathSpecModel(string[] path)
        {
            Path = path;
        }

        public static PathSpecModel FromPath(string[] path)
        {
            return new PathSpecModel(path);
        }

        public override string ToString()
        {
            return (IsRelative ? string.Empty : "/") + string.Join("/", Path);
        }
    }
}
