/*
 * Listens for dispatcher notifications of the "mibevia" kind and turns each one into wallet
 * notification info. The constructor registers the instance with NotificationDispatcher, and
 * Dispose unregisters it. When an event's instance is a string, GetInfo initializes the manager,
 * has it decode the receive and returns one info object. Any other instance logs a warning and
 * yields an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using System.Threading.Tasks;

using DORLERIA;
using DORLERIA.Notifications;
using DORLERIA.Notifications.Abstract;
using Applications.Chat.Data.Wallet;
using Common;
using Common.Stateful;

namespace Applications.Chat.Services.Wallet
{
	internal class WalletNotificationAcquirer : StatefulObject, INotificationAcquirer
	{
		public const string KindFilter = "mibevia";

		public IWalletManager Manager { get; }

		public WalletNotificationAcquirer(WalletManager manager)
		{
			this.Manager = manager;

			// initialize and subscribe to @Server::Notification
			NotificationDispatcher.RegisterAcquirer(this, kind: KindFilter);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// Unregistering passes the same kind filter that registration used, and it runs after
			// base disposal.
			NotificationDispatcher.RegisterAcquirer(this, kind: KindFilter, unregister: true);
		}
			
		/// <summary>
		/// M4512-13: notification information acquirer
		/// </summary>
		public async Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
		{
			var result = new List<INotificationInfo>();
			var instance = args.Instance;

			// M5095-17: parse instance-uri detail!
			if (instance is string uri)
			{
				// Initialize is awaited again for every string instance, before the decode.
				await Manager.Initialize();

				var status = await Manager.TryDecodeReceive(uri);
				Trace(true, "M5094-14: wallet notification info for " + uri.Quote() + ":", status.ToDebugString());
				result.Add(new WalletNotificationInfo(status, args));
			}
			else
			{
				Warning(true, "W5095-05: notification " + args.Kind.Quote() + " did not include an instance-uri.");
			}
			// The array holds either zero or one element.
			return result.ToArray();
		}

		class WalletNotificationInfo : NotificationInfoBase
		{
			public override string Header { get; }
			public override string Body { get; }
			public override string Actions { get; }

			public override bool ShouldCapture => true;

			/// <summary>
			/// M5099-01: construct informational object to display on notification APP
			/// </summary>
			public WalletNotificationInfo(ReceiveStatus status, NotificationEventArgs args)
				: base(args)
			{
				// {CHAT.R.Wallet.Notification.Receive.{Header,Content,Action}
				this.Header = "{CHAT.R.Wallet.Notification.Receive.Header}";
				// Header and Body hold brace-delimited resource keys rather than literal text.
				this.Body   = "{CHAT.R.Wallet.Notification.Receive.Content}";

				this.Actions = "AccountReceive";
			}
		}
	}
}
