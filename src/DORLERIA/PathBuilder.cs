namespace DORLERIA
{
    public static class PathBuilder
    {
        /// <summary>
        /// Splits on <c>/</c> and <c>\</c>; empty names and <c>.</c> are dropped, <c>..</c> takes
        /// the name before it away.
        /// </summary>
        public static PathElements Parse(string path)
        {
            List<string> result = new List<string>();
            foreach (string name in (path ?? string.Empty).Split('/', '\\'))
            {
                if (name == "..")
                {
                    if (result.Count > 0)
                    {
                        result.RemoveAt(result.Count - 1);
                    }
                }
                else if (name.Length > 0 && name != ".")
                {
                    result.Add(name);
                }
            }
            return new PathElements(result.ToArray());
        }
    }
}
