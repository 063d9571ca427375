using Communication.Server.HTTP;
using DORLERIA;
using DORLERIA.Web.DAV;

namespace Communication.Server.DAV
{
    /// <summary>
    /// What a DAV action works on: the request, the file system binding and the workspace.
    /// </summary>
    public class DAVContext
    {
        public DAVContext(HTTPContext hc, IDAVFileSystemBinding fs, ICollectionManager collections)
        {
            HC = hc;
            FileSystem = fs;
            Collections = collections;
        }

        public HTTPContext HC { get; }

        public IDAVFileSystemBinding FileSystem { get; }

        public ICollectionManager Collections { get; }
    }
}
