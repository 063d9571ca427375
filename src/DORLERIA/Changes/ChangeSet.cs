using System.Xml.Linq;

namespace DORLERIA.Changes
{
    /// <summary>
    /// A set of changes, folders and files, relative to the place it is read from or written to.
    /// </summary>
    public class ChangeSet
    {
        public List<Change> Elements = new List<Change>();

        public DateTime ChangeTime;

        public ChangeSet WithElement(Change change)
        {
            Elements.Add(change);
            return this;
        }

        public ChangeSet WithElements(IEnumerable<Change> changes)
        {
            Elements.AddRange(changes);
            return this;
        }

        /// <summary>
        /// Puts the change in place of the element of the same name, or adds it.
        /// </summary>
        public ChangeSet ReplaceElement(Change change)
        {
            Elements.RemoveAll(e => e.Name == change.Name);
            Elements.Add(change);
            return this;
        }

        /// <summary>
        /// A change set whose elements lie in the chain of folders the path names; no path gives
        /// this set.
        /// </summary>
        public ChangeSet PrependPath(IEnumerable<string> path)
        {
            string[] names = (path ?? Enumerable.Empty<string>()).ToArray();
            if (names.Length == 0)
            {
                return this;
            }
            Change inner = new Change { Name = names[names.Length - 1], Kind = Template.directory, Elements = Elements };
            return new ChangeSet { ChangeTime = ChangeTime }.WithElement(inner.PrependPath(names.Take(names.Length - 1)));
        }

        /// <summary>
        /// A new set of the changes the filter keeps, visited depth first; the filter is not
        /// asked about the elements of a change it left out unless visitRejected. No filter keeps
        /// all.
        /// </summary>
        public ChangeSet Filter(ChangeSetFilter filter, bool visitRejected = false)
        {
            return new ChangeSet { ChangeTime = ChangeTime, Elements = Filter(Elements, new string[0], filter, visitRejected) };
        }

        private static List<Change> Filter(List<Change> changes, string[] path, ChangeSetFilter filter, bool visitRejected)
        {
            List<Change> result = new List<Change>();
            foreach (Change change in changes)
            {
                string[] own = path.Append(change.Name).ToArray();
                bool keep = filter == null || filter(new ChangeSetFilterArgs { Change = change, Path = own });
                if (keep || visitRejected)
                {
                    List<Change> elements = Filter(change.Elements, own, filter, visitRejected);
                    if (keep)
                    {
                        result.Add(new Change { Name = change.Name, Kind = change.Kind, Content = change.Content, R = change.R, Elements = elements });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The set as XML, for traces.
        /// </summary>
        public string ToXml()
        {
            return new XElement("changeset", new XAttribute("time", ChangeTime.ToString("O")), Elements.Select(ToXml)).ToString();
        }

        private static XElement ToXml(Change change)
        {
            XElement result = new XElement(change.Kind.ToString(), new XAttribute("name", change.Name ?? string.Empty), change.Elements.Select(ToXml));
            if (change.Content?.FileSize is long size)
            {
                result.Add(new XAttribute("size", size));
            }
            return result;
        }
    }
}
