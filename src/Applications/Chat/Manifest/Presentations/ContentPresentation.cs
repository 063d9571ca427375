/*
 * Presents a plain file with the single editor or viewer template chosen by the factory, followed
 * by "file-properties".
 */
using DORLERIA.Changes;
using DORLERIA.Manifest;
using Applications.Chat.Converters;
using Applications.Chat.Manifest.Abstract;
using System.Collections.Generic;

namespace Applications.Chat.Manifest.Presentations
{
    class ContentPresentation : PresentationBase
    {
        public string ContentRenderingTemplate
        {
            get;
        }
        public ContentPresentation(IManifestEntry entry, string renderingtemplate)
            : base(entry)
        {
            this.ContentRenderingTemplate = renderingtemplate;
        }
        protected override IEnumerable<string> GetRenderingTemplates()
        {
            // For example, a ".pdf" entry renders "embedded-pdf" and then "file-properties".
            yield return ContentRenderingTemplate;
            yield return "file-properties";
        }
    }
}
