namespace DORLERIA.Web.DAV
{
    public interface IDAVFileSystemBinding
    {
        /// <summary>
        /// The item at the path; a missing one gives an object that says so, or throws when
        /// throwIfMissing.
        /// </summary>
        object GetSingle(string[] path, bool throwIfMissing);
    }
}
