namespace Common
{
    /// <summary>
    /// Text forms of a path given as its names: rooted <c>/a/b</c> (<c>/</c> when empty) and
    /// plain <c>a/b</c>.
    /// </summary>
    public static class PathExtensions
    {
        public static string ToRootedPath(this IEnumerable<string> path)
        {
            return "/" + path.ToPath();
        }

        public static string ToPath(this IEnumerable<string> path)
        {
            return string.Join("/", path ?? Enumerable.Empty<string>());
        }
    }
}
