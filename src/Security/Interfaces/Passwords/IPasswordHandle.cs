namespace Security.Interfaces.Passwords
{
    public interface IPasswordHandle
    {
        void GetPlainText(out string text);
    }
}
