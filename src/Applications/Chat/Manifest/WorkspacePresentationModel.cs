/*
 * Model for workspace entries, resolving the DAV object through the file-system binding. When the
 * object does not exist and creation is requested, it creates the directory through the object's
 * projector and resolves the path again.
 */
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Web.DAV;
using Common;
using Communication.Interfaces;
using System.IO;

namespace Applications.Chat.Manifest
{
    class WorkspacePresentationModel : PresentationModel
    {
        public WorkspacePresentationModel(IManifestEntry entry)
            : base(entry)
        {
        }
        public override IAONDAVObject GetDAVObject(IDAVFileSystemBinding2 fs, bool createif = false)
        {
            var resource = fs.GetSingle(this.CacheEntry.Path, false) as IAONDAVObject;
            // A missing object throws "not found" unless createif is set; with createif but no
            // projector it throws "projector unavailable"; otherwise the directory is created at
            // the object's relative path.
            if (!resource.IsExisting)
                if (createif)
                    if (null != resource.Projector)
                    {
                        resource.Projector.CreateDirectory(resource.RelativePath.ToPath());
                        // Resolved again because the first object describes the state before the
                        // directory was created.
                        resource = fs.GetSingle(this.CacheEntry.Path, false) as IAONDAVObject;
                    }
                    else throw new FileNotFoundException("E4351-01: object " + URI.Quote() + " projector unavailable.");
                else throw new FileNotFoundException("E4350-20: object " + URI.Quote() + " was not found.");
            return resource;
        }
    }
}
