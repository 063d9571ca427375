/*
 * Carries the single URI that a rendering request refers to.
 */
namespace Applications.Chat.Data;

public class ChatRenderingParameters
{
	public string URI;
}
