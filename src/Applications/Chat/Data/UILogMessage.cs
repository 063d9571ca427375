/*
 * Pairs a message string with an int Severity that defaults to 0.
 */
namespace Applications.Chat.Data
{
    public class UILogMessage
    {
        public string Message;
        public int Severity;
    }
}
