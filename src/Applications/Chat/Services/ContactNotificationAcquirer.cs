using Common;
using Server = Communication.Server;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Converters;
using DORLERIA.Notifications;
using System.Collections.Specialized;
using System;
using Applications.Chat.Data;

namespace Applications.Chat.Services
{
    /*a!acquirer1 M5118-01: notification acquirer.*/
    internal class ContactNotificationAcquirer : INotificationAcquirer, IDisposable
    {
        public ContactNotificationAcquirer()
        {
            // Registers under the "cfs:*" pattern. Dispose passes the same pattern with an extra
            // true argument, so the two patterns must be changed together.
            NotificationDispatcher.RegisterAcquirer(this/*acquirer1*/, "cfs:*");
        }//^M5118-01.
        public override string ToString() => GetType().Name;

        private void Trace(bool condition, LogSeverity severity,
            string message, params object[] data) {
            if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data).Submit();
        }//^Trace.
        private void Warning(string message) => Trace(true, LogSeverity.warning, message);

        /// <summary>
        /// Uses the same "cfs:*" pattern as the constructor, with the trailing true flag.
        /// </summary>
        public void Dispose() => NotificationDispatcher.RegisterAcquirer(this, "cfs:*", true);

        public Task<INotificationInfo[]>/*a!getinfo1 M5118-02: build notification info list.*/ GetInfo(NotificationEventArgs args/*a!getinfo1*/)
        {
            List<INotificationInfo>/*a!list1 M5118-03: information list.*/ infolist/*a!list1*/ = new List<INotificationInfo>();
            // A null kind is rejected before parsing, because the discriminator is derived from
            // it.
            string kind = args.Kind ?? throw new ArgumentNullException(nameof(args.Kind));
            UriDiscriminator ud = new UriDiscriminator(kind);
            string discriminator = ud.Discriminator;
            Trace(true, LogSeverity.debug, "M5118-05: get-info (" + discriminator + ") ...", ud.QueryString?.ToDebugString());
            // Only two discriminators produce info. Any other kind logs a warning and yields an
            // empty array rather than throwing.
            switch (discriminator)
            {
                //   200             -   centrum ontvangstbewijs (type notificatie URI).
                case "c5115-13": //{c46267304}.
                    infolist.Add(new CredentialNotificationInfo(args, ud.QueryString));
                    break;
                //   201             -   centrum ontvangstbewijs (type notificatie URI).
                case "c5117-03": //{c49979205}.
                    infolist.Add(new ContactNotificationInfo(args, ud.QueryString));
                    break;
                default:
                    Log.Warning("R5113-03: contact notification " + kind.Quote() + " was not handled."); break;
            }//^W.
            // All work here is synchronous, so the list is returned as an already completed task.
            return Task.FromResult(infolist.ToArray());
        }//^GetInfo1.

        /*a!info2 M4578-01: contact notification info.*/
        private class ContactNotificationInfo : DORLERIA.Notifications.Abstract.NotificationInfoBase
        {
            readonly ContactImportParameters _parameters;//^ContactImport1.
            /*a!body1 M5118-13: notification body.*/
            public override string Header { get; }//^body1.
            /*a!body2 M5118-11: notification body.*/
            public override string Body { get; }//^body2.
            /*a!cactions1 M5118-16: awaiting user actions.*/
            public override string Actions { get; }//^cactions1.
            /// <summary>
            /// Contact notifications always ask to be captured. The credential info does not
            /// override this and keeps the base behaviour.
            /// </summary>
            public override bool ShouldCapture => true;

            public override object Parameters => _parameters;

            public ContactNotificationInfo(NotificationEventArgs/*a!args1*/ args, NameValueCollection qs) : base(args)
            {
                // "UserName" takes precedence. The short key "u" is read only when "UserName" is
                // absent, and if both are missing UserName stays null.
                _parameters = new ContactImportParameters
                {
                    UserName = qs["UserName"]/*R2021-03-30-12:48*/ /*a!u2 M5118-23: identity parameter.*/ ?? qs["u"]/*^u2*/,
                    Location = qs["l"], // Location from where file request is sent.
                };//^ContactImport1.
                Header = "{CHAT.R.Contact.Notification.Header}";//^title1.
                // With a null user name the concatenation still succeeds, leaving the resource key
                // followed by a single space.
                Body = "{CHAT.R.Contact.Notification.Body} " +
                    /*a!uname1 M8548-03.1534 R5130-06: notification with actual user name.*/ _parameters.UserName/*^uname1*/
                ;//^M8548-03.
                // Actions holds a single action name, not a list.
                Actions = /*R5130-10 ["C/R/Dv/V1/Notification/ContactAdd"]*/ "ContactAdd";//^actions1.
            }//^ContactNotificationInfo1.
        }//^info2.

        /*a!info1 M4578-01: credentials notification info.*/
        private class CredentialNotificationInfo : DORLERIA.Notifications.Abstract.NotificationInfoBase
        {
            readonly CredentialTransferParameters _parameters;//^CredentialTransfer1.
            /*a!body1 M5118-15: notification body.*/
            public override string Header => "{CHAT.R.Credential.Notification.Header}";//^body1.
            /*a!body2 M5118-12: notification body.*/
            public override string Body { get; }//^body2.
            /*a!actions1 M5118-17: awaiting user actions.*/
            public override string Actions { get; }//^actions1.

            public override object Parameters => _parameters;

            public CredentialNotificationInfo(NotificationEventArgs/*a!args1*/ args, NameValueCollection qs) : base(args)
            {
                _parameters = new CredentialTransferParameters
                {
                    UserName = qs["UserName"]/*R2021-03-30-12:48*/ /*a!u2 M5118-22: identity parameter.*/ ?? qs["u"]/*^u2*/,
                    TransferCode = qs["c"],
                    Location = qs["l"], // Location from where file request is sent.
                };//^CredentialTransfer1.
                Body = "{CHAT.R.Credential.Notification.Body} " +
                    /*a!uname1 M8548-03.1554 R5130-07: notification with actual user name.*/ _parameters.UserName/*^uname1*/
                ;//^M8548-03.
                // Same single-name form as the contact info, naming the credential import action.
                Actions = /*R5130-10 ["C/R/Dv/V1/Notification/CredentialImport"]*/ "CredentialImport";//^actions1.
            }//^CredentialNotificationInfo1.
        }//^info1.
    }//^ContactNotificationAcquirer.
}
