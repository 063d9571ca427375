using Security.Interfaces.Passwords;

namespace Security.P4363
{
    /// <summary>
    /// Password handles over plain text; null reads as the empty password.
    /// </summary>
    public static class PasswordFactory
    {
        public static IPasswordHandle FromPlainText(string text)
        {
            return new PlainTextPassword(text);
        }

        /// <summary>
        /// No parsing happens: the text itself is the password.
        /// </summary>
        public static IPasswordHandle Parse(string text)
        {
            return FromPlainText(text);
        }

        private class PlainTextPassword : IPasswordHandle
        {
            private readonly string _text;

            public PlainTextPassword(string text)
            {
                // null becomes the empty string, so GetPlainText never yields null.
                _text = text ?? string.Empty;
            }

            public void GetPlainText(out string text)
            {
                text = _text;
            }
        }
    }
}
