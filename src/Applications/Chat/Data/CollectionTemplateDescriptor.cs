/*
 * Pairs a template key with a resource id built from that key.
 */
namespace Applications.Chat.Data;

public class CollectionTemplateDescriptor
{
	public string TemplateKey;
	public string TemplateRID;

	public CollectionTemplateDescriptor() {}
	/// <summary>
	/// The key "mount" yields "{CHAT.R.CollectionTemplate.mount}", and a null key leaves the suffix
	/// empty.
	/// </summary>
	public CollectionTemplateDescriptor(string key)
	{
		TemplateKey = key;
		TemplateRID = "{CHAT.R.CollectionTemplate." + key + "}";
	}
}
