namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// Declares nothing beyond IDAVFileSystemBinding.
    /// </summary>
    public interface IDAVFileSystemBinding2 : IDAVFileSystemBinding
    {
    }
}
