namespace DORLERIA.Shell.Abstract
{
    /// <summary>
    /// A shell instruction: its public members are its inputs and outputs, the shell command
    /// of the same name (less <c>Instruction</c>) sets them as <c>Name=value</c>.
    /// </summary>
    public abstract class InstructionBase
    {
        public abstract Task ExecuteAsync(IInstructionContext context);

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
