/*
 * Base for wallet history entries that links each one to its predecessor through block keys and
 * PreviousItem. Each subclass fixes Kind, and AddSignature creates the list on first use, so
 * Signatures stays null until a signature is added.
 */
using Applications.Chat.Services.Wallet.Test.Data;
using System;
using System.Collections.Generic;

namespace Applications.Chat.Services.Wallet.Test
{
	internal abstract class HistoryItem
	{
		public String								BlockKey;
		public Int32								Index;
		public String								PreviousBlockKey;
		public List<TS4590Signature>				Signatures;
		public HistoryItem							PreviousItem;
		public DateTime								TransactionTime;

		public abstract ItemKind Kind { get; }

		public void AddSignature(TS4590Signature signature)
		{
			Signatures ??= new List<TS4590Signature>();
			
			Signatures.Add(signature);
		}

		public override string ToString() => GetType().Name;
	}
}
