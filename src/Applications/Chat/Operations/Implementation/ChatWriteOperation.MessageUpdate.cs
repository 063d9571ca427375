using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Content;
using Applications.Chat.Data;

namespace Applications.Chat.Operations.Implementation
{
    partial class ChatWriteOperation
    {
        /// <summary>
        /// Saves a draft in the message folder: the text as body.html and each inline attachment,
        /// its content decoded from Base64. Nothing is published.
        /// </summary>
        Task<ActionResult> MessageUpdate()
        {
            ChangeSet cset = ChangeSetFactory.CreateChangeSet();
            if (Command.Content is {} bodytext)
            {
                cset.WithElement(CreateAdHocFile("body.html", bodytext));
            }
            foreach (MessageAttachment inline in Command.Attachments?.OfType<MessageAttachment>() ?? Enumerable.Empty<MessageAttachment>())
            {
                IStreamContent content = new AdHocStreamContent(new System.IO.MemoryStream(System.Convert.FromBase64String(inline.Content)), true);
                cset.WithElement(ChangeSetFactory.File(inline.FileName, content));
            }
            return Task.FromResult(new ActionResult(cset.PrependPath(Info.RelativePath)));
        }
    }
}
