/*
 * Maps file names and item kinds to presentation hints: whether a name is an image, which icon
 * file or icon resource key to show, and which embedding template to use. Each method lowercases
 * the extension that Path.GetExtension takes from its argument, so a full file name can be passed.
 */
using DORLERIA.Changes;

namespace Applications.Chat.Converters;

class ContentTypeSelector
{
    public static bool IsImageContentType(string extension)
    {
        bool result = false;
        // For example, "Photo.JPG" yields ".jpg" and returns true, and a name without an extension
        // yields "" and returns false.
        extension = System.IO.Path.GetExtension(extension).ToLower();
        if (extension == ".gif" || extension == ".png" || extension == ".jpg" || extension == ".svg")
        {
            result = true;
        }
        return result;
    }

    public static string GetIconFileName(string extension)
    {
        string result = "file.png";
        extension = System.IO.Path.GetExtension(extension).ToLower();
        if (extension == ".pdf")
        {
            result = "pdf.png";   
        }
        return result;
    }

    public static string GetIconResource(Template kind, string extension)
    {
        string resource;
        switch (kind)
        {
            case Template.root:
            case Template.directory:
                resource = "folder";
                break;
            case Template.file:
                extension = System.IO.Path.GetExtension(extension).ToLower();
                // Only ".pdf" and ".xml" get their own icon, with the dot stripped, so
                // "report.PDF" gives "{CHAT.R.Icon.pdf}".
                if (extension == ".pdf" || extension == ".xml")
                {
                    resource = extension.Substring(1);
                }
                else
                {
                    resource = "file";    
                }
                break;
            // Kinds other than root, directory and file all map to the "something" icon.
            default:
                resource = "something";
                break;             
        }
        return "{CHAT.R.Icon." + resource + "}";
    }
    public static string? GetIconFromManifestKind(string? manifestkind)
    {
        if (manifestkind is not null)
        {
            return "{CHAT.R." + manifestkind + ".Icon}";
        }
        return null;
    }

    public static string? GetEmbeddingTemplateFromFileName(string extension)
    {
        extension = System.IO.Path.GetExtension(extension).ToLower();
        // Unlike IsImageContentType, ".jpeg" counts as an image here and ".svg" does not; ".uri"
        // gets its own template, and anything else gives null.
        return extension switch
        {
            ".png" or ".jpeg" or ".jpg" or ".gif" => "image-embedding",
            ".uri" => "uri-embedding",
            _ => null
        };
    }
}
