/*
 * Presents a message publication. Its default property type is a MessageHeader, filled from the
 * shared publication properties plus the message intent, collection template, collection URI and a
 * fixed message icon. The rendering templates are a fixed list of four and, unlike the contact
 * presentations, do not include the inherited ones. The disposition is computed lazily on first
 * access.
 */
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using Applications.Chat.Data;
using System;

namespace Applications.Chat.Manifest.Presentations
{
    class MessagePresentation : PublicationPresentation
    {
        private readonly Lazy<MessageDisposition> _disposition;
        protected override Type DefaultPropertyType => typeof(MessageHeader);
        public MessageDisposition Disposition => _disposition.Value;
        public MessagePresentation(IManifestEntry entry)
            : base(entry)
        {
            _disposition = new Lazy<MessageDisposition>(this.ValidateDisposition);
        }
        /// <summary>
        /// Returns Received for every message.
        /// </summary>
        private MessageDisposition ValidateDisposition()
        {
            return MessageDisposition.Received;
        }
        protected override IEnumerable<string> GetRenderingTemplates()
        {
            yield return "message";
            yield return "listing";
            yield return "publication-properties";
            yield return "related-messages";
        }
        public override object GetProperties(Type format)
        {
            format = format ?? DefaultPropertyType;
            // A null format resolves to MessageHeader here, since that is this class's
            // DefaultPropertyType.
            if (format == typeof(MessageHeader))
                return GetMessageHeader();
            return base.GetProperties(format);
        }
        private MessageHeader GetMessageHeader()
        {
            var header = new MessageHeader();
            CopyProperties(PublicationProperties, header);
            header.MessageIntent = this.Manifest.GetPropertyText("MessageIntent");
            header.CollectionTemplate = this.Manifest.GetPropertyText("CollectionTemplate");
            header.CollectionURI = this.Manifest.CollectionURI;
            header.IconRID = "{CHAT.R.Message.Icon}";
            return header;
        }
    }
}
