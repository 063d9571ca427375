namespace DORLERIA.Shell.Data
{
    /// <summary>
    /// Has no members, so an instance carries no settings.
    /// </summary>
    public class ShellSecurityParameters
    {
    }
}
