namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// A BRIVOTEC certificate as an authentication message carries it; nothing in the build reads
    /// its content.
    /// </summary>
    public class Certificate
    {
    }
}
