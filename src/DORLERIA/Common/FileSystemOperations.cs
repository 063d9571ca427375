using DORLERIA.Collections;
using DORLERIA.FileSystems;

namespace DORLERIA.Common
{
    public static class FileSystemOperations
    {
        /// <summary>
        /// Makes the folders of the path, which must lie in a collection.
        /// </summary>
        public static void CreateDirectory(DORLERIAWorkspace workspace, string path)
        {
            new DORLERIAWorkspaceProjector(workspace).CreateDirectory(path);
        }
    }
}
