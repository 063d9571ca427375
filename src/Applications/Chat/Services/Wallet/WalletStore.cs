using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA;
using Applications.Chat.Data.Wallet;
using Common;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// The folder of account files (".adf") in the workspace, by default @/accounts.
	/// </summary>
	internal class WalletStore
	{
		public ICollectionManager Collections { get; }

		public IEnumerable<string> ContainerPath { get; }

		public WalletStore(ICollectionManager collections, IEnumerable<string> container)
		{
			this.Collections = collections ?? throw new ArgumentNullException(nameof(collections));
			this.ContainerPath = container ?? WalletFactory.AccountsPath;
		}

		public override string ToString() => GetType().Name + "(" + this.ContainerPath.ToRootedPath() + ")";

		/// <summary>
		/// The account files of the folder with their parameters; a file whose parameters cannot
		/// be read comes with null parameters. A missing folder has no files.
		/// </summary>
		public async Task<IEnumerable<AccountFileInfo>> ReadAccountFiles()
		{
			var result = new List<AccountFileInfo>();
			var folder = this.Collections.GetStats(out _, this.ContainerPath);
			var names = folder?.Elements.Where(e => e.IsFile() && e.Name.EndsWith(".adf", StringComparison.OrdinalIgnoreCase)).Select(e => e.Name) ?? Enumerable.Empty<string>();
			foreach (var name in names)
			{
				var path = this.ContainerPath.Append(name);
				result.Add(new AccountFileInfo
				{
					FilePath = path.ToRootedPath(),
					Parameters = await this.ReadParameters(path),
				});
			}
			return result;
		}

		private async Task<WalletAccountParameters> ReadParameters(IEnumerable<string> path)
		{
			try
			{
				using (var ms = new MemoryStream())
				{
					using (var stream = this.Collections.OpenRead(path))
					{
						await stream.CopyToAsync(ms);
					}
					ms.Position = 0;
					return new AccountXmlDocument(ms).Parameters;
				}
			}
			catch (Exception error)
			{
				Log.CreateWarning()
					.WithHeader("[{0,-30}] {1}", this, "W5373-02: account file " + path.ToRootedPath().Quote() + " unreadable: " + error.Message)
					.WithData(error)
					.Submit();
				return null;
			}
		}
	}
}
