namespace DORLERIA.Shell.Data
{
    /// <summary>
    /// One command line for the shell to run.
    /// </summary>
    public class ShellCommandParameters
    {
        public string CommandText { get; set; }

        /// <summary>
        /// The command's printed output is gathered into the result's Content.
        /// </summary>
        public bool WantOutput { get; set; }
    }
}
