/*
 * Holds the file, connection, container and cache locations for a collection.
 */
using DORLERIA.Collections.Data;
using Common;

namespace Applications.Chat.Data;

public class CollectionProperties
{
	public string FileName;
	public string ConnectionString;
	public string ContainerFile;
	public string LocalCacheDirectory;
}
