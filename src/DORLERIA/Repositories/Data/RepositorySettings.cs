namespace DORLERIA.Repositories.Data
{
    public class RepositorySettings
    {
        /// <summary>
        /// Lower is searched first.
        /// </summary>
        public int SearchPriority;
    }
}
