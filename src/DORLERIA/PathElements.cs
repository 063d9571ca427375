using System.Collections;

namespace DORLERIA
{
    /// <summary>
    /// A workspace path as its names, from the root down.
    /// </summary>
    public class PathElements : IEnumerable<string>
    {
        private readonly string[] _elements;

        public PathElements(string[] elements)
        {
            _elements = elements;
        }

        public IEnumerator<string> GetEnumerator()
        {
            return ((IEnumerable<string>)_elements).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Elements "a" and "b" give "/a/b"; no elements give "/".
            return "/" + string.Join("/", _elements);
        }
    }
}
