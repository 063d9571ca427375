/*
 * Pairs a rendering template with a main content URI for internal use.
 */
namespace Applications.Chat.Data;

internal class RenderingData
{
	public ChatRenderingTemplate RenderingTemplate;
	public string MainContentURI;
}
