namespace Security.Interfaces
{
    public interface ISecurityPrincipal
    {
        T GetService<T>() where T : class;
    }
}
