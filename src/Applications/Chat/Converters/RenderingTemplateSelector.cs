/*
 * Chooses how a collection is rendered, based on its presentation and the names of its change-set
 * elements.
 */
using System;
using Applications.Chat.Data;
using Applications.Chat.Manifest;
using DORLERIA.Changes;

namespace Applications.Chat.Converters {
  internal class RenderingTemplateSelector {
    public static readonly string[] BodyFileNames = { "body.html", "body.txt" };

    public static RenderingData SelectCollectionTemplate(PresentationModel entry) {
      RenderingData result = new ();
      // An explicit main content URI wins and leaves RenderingTemplate at its default.
      if (entry.Presentation?.MainContentURI is string mainContentURI) {
        result.MainContentURI = mainContentURI;
      }
      else {
        // Takes the first element, in change-set order, whose name is exactly body.html or
        // body.txt.
        var bodyElement = entry.ChangeSet.Elements
          .Where(e => BodyFileNames.Contains(e.Name))
          .FirstOrDefault();
        if (bodyElement is not null) {
          result.MainContentURI = bodyElement.Name;
          result.RenderingTemplate = ChatRenderingTemplate.StaticHtml;
        }
        else if (entry.ChangeSet.Elements.GroupBy(e => GetExtension(e.Name)).All(k => ContentTypeSelector.IsImageContentType(k.Key))) {
          result.RenderingTemplate = ChatRenderingTemplate.ImageCollection;
        }
        else {
          result.RenderingTemplate = ChatRenderingTemplate.ContainerListing;
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the extension lowercased with its dot, e.g. "A.PNG" gives ".png"; a name with no
    /// extension gives an empty string.
    /// </summary>
    private static string GetExtension(string filename) {
      return System.IO.Path.GetExtension(filename).ToLower();
    }
  }
}
