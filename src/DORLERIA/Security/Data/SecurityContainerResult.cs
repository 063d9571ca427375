namespace DORLERIA.Security.Data
{
    /// <summary>
    /// A key container, such as a PFX file by its name.
    /// </summary>
    public class SecurityContainerResult
    {
        public string Name;
        public string ContainerKind;
    }
}
