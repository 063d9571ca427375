namespace DORLERIA.Interfaces
{
    public interface IWorkspaceServices
    {
        /// <summary>
        /// The one object of that type the workspace keeps, made by the factory the first time.
        /// </summary>
        T GetExtension<T>(Func<IWorkspaceServices, T> factory);
    }
}
