/*
 * Tracks the transfer disposition of one coin from the items and status reports attached to it.
 * Each Attach overload works out a candidate disposition, and SetState applies it only when it is
 * specified and differs from the current one, reporting whether anything changed. Transaction
 * items set the state directly. Inquiry results and wallet coin statuses can only advance a coin
 * that is currently InFlight. Forward reports are only collected.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;
using Applications.Chat.Services.Wallet.Test.History;

using Common;

namespace Applications.Chat.Services.Wallet.Test
{
    internal class CoinStatus
    {
        public string Coin { get; }

        public TransferDisposition Disposition { get; private set; }

        public DateTime LastUpdated { get; }

        public IEnumerable<TransactionItem> Transactions => _itemlist;

        public IEnumerable<WalletTransferReport> Forwards => _forwardslist;

        #region Privates

        /// <summary>
        /// The map keys each item by its block key so that a repeated item is ignored; the list
        /// keeps the items in attach order for Transactions.
        /// </summary>
        private readonly Dictionary<string, TransactionItem> _itemmap;
        private readonly List<TransactionItem> _itemlist;
        private readonly List<WalletTransferReport> _forwardslist;

        #endregion
        #region Initialization

        public CoinStatus(string coin)
        {
            this.Coin = coin;
            _itemmap = new Dictionary<string, TransactionItem>();
            _forwardslist = new List<WalletTransferReport>();
            _itemlist = new List<TransactionItem>();
        }

        #region Overrides

        /// <summary>
        /// Always false, so the disposition-change trace written by SetState is never logged.
        /// </summary>
        protected bool Verbose => false;

        public override string ToString()
        {
            return this.GetType().Name + "(" + Coin + ")";
        }

        #endregion
        #region Support methods

        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                  .WithHeader("[{0,-30}] {1}", this, message)
                  .WithData(data)
                  .Submit();
            }
        }

        /// <summary>
        /// A new transfer item proposes InFlight and a new receive item proposes Received, whatever
        /// the current state is. So a receive item attached after a transfer item moves the coin
        /// from InFlight to Received. A duplicate block key, or an item of another kind, proposes
        /// Unspecified and returns false.
        /// </summary>
        public bool Attach(TransactionItem item)
        {
            TransferDisposition dnext = TransferDisposition.Unspecified;

            if (!_itemmap.ContainsKey(item.BlockKey))
            {
                _itemmap.Add(item.BlockKey, item);
                _itemlist.Add(item);

                if (item is History.TransferItem)
                {
                    dnext = TransferDisposition.InFlight;
                }
                else if (item is History.ReceiveItem)
                {
                    dnext = TransferDisposition.Received;
                }
            }

            return this.SetState(dnext);
        }

        /// <summary>
        /// Example: a coin that is InFlight and gets a Consumed result becomes Consumed and returns
        /// true. A second Consumed result then returns false, because the coin is no longer
        /// InFlight.
        /// </summary>
        public bool Attach(TransferInquiryResult inquiryresult)
        {
            TransferDisposition dnext = TransferDisposition.Unspecified;

            if (this.Disposition == TransferDisposition.InFlight)
            {
                if (TransferDisposition.Consumed == inquiryresult.Disposition)
                {
                    dnext = inquiryresult.Disposition;
                }
            }

            return SetState(dnext);
        }

        /// <summary>
        /// From InFlight, only Consumed or Received is taken over; any other status, or any other
        /// current state, leaves the disposition unchanged. Unlike the other overloads, the change
        /// is not reported.
        /// </summary>
        public void Attach(WalletCoinStatus cstat)
        {
            TransferDisposition dnext = TransferDisposition.Unspecified;

            if (this.Disposition == TransferDisposition.InFlight)
            {
                switch (cstat.Disposition)
                {
                    case TransferDisposition.Consumed:
                    case TransferDisposition.Received:
                        dnext = cstat.Disposition;
                        break;
                }
            }

            this.SetState(dnext);
        }

        /// <summary>
        /// Forward reports are appended as given, duplicates included, and never change the
        /// disposition.
        /// </summary>
        public void Attach(WalletTransferReport sentto)
        {
            _forwardslist.Add(sentto);
        }

        /// <summary>
        /// Returns true only when a real change is applied. Unspecified works as "no opinion" and
        /// never overwrites the current state.
        /// </summary>
        private bool SetState(TransferDisposition dnext)
        {
            bool result = false;

            if (dnext != TransferDisposition.Unspecified && dnext != this.Disposition)
            {
                Trace(Verbose, "M4601-08: coin " + Coin + " disposition [" + Disposition.ToString() + "] -> [" + dnext.ToString() + "].");

                this.Disposition = dnext;

                result = true;
            }

            return result;
        }

        #endregion
        #endregion
    }
}
