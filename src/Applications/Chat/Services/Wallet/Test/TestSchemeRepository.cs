/*
 * Keeps the test scheme's coin ledger as an append-only text file of mint and melt records, driven
 * by the event-based state machine of StatefulObject. Mint, ConsumeCoin and InquireCoin queue
 * events and return tasks that finish when their event completes. The first such event moves the
 * repository from Initial to Loading, which reads the history file; requests that arrive meanwhile
 * wait in a queue. Entering Ready queues those requests again, while entering Failed completes
 * them with the error. In Ready each new record is written to the file and then applied to an
 * in-memory map from coin number to its latest record.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;
using Common;
using Common.Logging;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Applications.Chat.Services.Wallet.Test
{
	internal class TestSchemeRepository: StatefulObject
    {
		private class Loading : StateBase { public Loading() { } }
		private class Ready : StateBase { public Ready() { } }
		private class Failed: StateBase { public Failed(Exception error) { Error = error; } public Exception Error { get; } }

		protected class ErrorEvent: EventBase
        {
			public readonly Exception Error;

			public ErrorEvent(Exception error) { Error = error; }
        }

		private class LoadCompleteEvent: EventBase
		{
			public HistoryRecord[] Result { get; }

			public LoadCompleteEvent(HistoryRecord[] result) { Result = result; }
		}

		/// <summary>
		/// BlockKey is the request's previous block key.
		/// </summary>
		private class MintEvent: WaitableEventTask<TS4590MintParameters, TS4590MintResult>
        {
			public String AccountURI => Parameters.AccountURI;
            public VoucherAmount Amount => Parameters.Amount;
            public String BlockKey => Parameters.PreviousBlockKey;

			public override TS4590MintParameters Parameters { get; }

            public MintEvent(TS4590MintParameters p) { Parameters = p; }
        }

        private class InquireEvent : WaitableEventTaskBase<TS4590CoinParameters, TS4590CoinInquiryResult>
        {
            public InquireEvent(TS4590CoinParameters parameters) : base(parameters) { }
        }

        private class MeltEvent : WaitableEventTaskBase<TS4590CoinParameters, TS4590CoinConsumeResult>
        {
            public string AccountURI => Parameters.AccountURI;
            public String Coin => Parameters.Coin;

            public MeltEvent(TS4590CoinParameters p) : base(p) { }
        }

        /// <summary>
        /// Events that arrive while Loading; Ready queues them again and Failed completes each one
        /// with the failure.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent>  _readywaiters;
		/// <summary>
		/// Each coin number maps to its latest record: the Mint record until the coin is consumed,
		/// then the Melt record.
		/// </summary>
		private readonly Dictionary<string, HistoryRecord>	_activecoins;
		/// <summary>
		/// All records in file order; Count + 1 is the ID of the next record, which HistoryWrite
		/// checks.
		/// </summary>
		private readonly List<HistoryRecord>				_records;
		public string										StoragePath { get; }

        private string HistoryFilePath => Path.Combine(StoragePath, "scheme-history.txt");

        public TestSchemeRepository(string storagepath)
        {
            StoragePath = storagepath;

            _records = new List<HistoryRecord>();
            _readywaiters = new WaitableEventQueue<WaitableEvent>();
            _activecoins = new Dictionary<string, HistoryRecord>();

            AddHandler<LoadCompleteEvent>(ProcessLoadComplete);
            AddHandler<MintEvent>(ProcessCreateCoin);
            AddHandler<MeltEvent>(ProcessConsumeCoin);
            // Inquiry goes through the generic Dispatch; minting and melting have their own
            // handlers with the same state logic.
            AddHandler<InquireEvent>(e => Dispatch(e, InquireWork));
            AddHandler<ErrorEvent>(ProcessError);
        }

		protected void Check(bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "E4593-11: test repository check.");
        }

        public Task<TS4590MintResult> Mint(TS4590MintParameters p)
        {
            return QueueEvent(new MintEvent(p)).Task;
        }

        public Task<TS4590CoinInquiryResult> InquireCoin(TS4590CoinParameters p)
        {
            return QueueEvent(new InquireEvent(p)).Task;
        }

        public Task<TS4590CoinConsumeResult> ConsumeCoin(TS4590CoinParameters p)
        {
            return QueueEvent(new MeltEvent(p)).Task;
        }

		/// <summary>
		/// The Loading continuation posts a LoadCompleteEvent or an ErrorEvent back to the event
		/// queue instead of changing state from the background task.
		/// </summary>
		protected override void OnEnterState(StateBase snew)
        {
			base.OnEnterState(snew);

			if (snew is Loading)
			{
                LoadWork().ContinueWith(LoadComplete);
            }
			else if (snew is Ready)
			{
				_readywaiters.Requeue((e) => QueueEvent(e));
			}
			else if (snew is Failed f)
			{
				_readywaiters.Requeue((e) => e.Complete(f.Error));
			}
        }

		private void Initialize()
        {
			// Only the Initial state starts loading, so calls after the first one change nothing.
			if (State is Initial) SetState(new Loading());
        }

		/// <summary>
		/// In Loading the event is parked; in Ready the handler runs and its continuation completes
		/// the event with the task's exception, which is null on success; any other state throws.
		/// When the event was neither parked nor handed to a handler, it is completed here with the
		/// caught error.
		/// </summary>
		private void Dispatch<E>(E e, Func<E, Task> handler) where E: WaitableEvent
        {
			bool queued = false;
			Exception error = null;

			try
			{
				Initialize();

				if (State is Loading)
				{
					queued = _readywaiters.Enqueue(e);
				}
				else if (State is Ready)
				{
					// t.Exception is null for a task that succeeded and an AggregateException for
					// one that faulted.
					handler(e).ContinueWith(t => e.Complete(t.Exception));

					queued = true;
				}
				else
					throw new InvalidOperationException("E4593-10: cannot dispatch [" + e + "] in state [" + State + "].");
			}
			catch (Exception x)
			{
				error = x;
			}

			if (!queued) e.Complete(error);
		}

        /// <summary>
        /// Same state handling as Dispatch, applied to minting.
        /// </summary>
        private void ProcessCreateCoin(MintEvent e)
        {
			bool queued = false;
			Exception error = null;

			try
			{
				Initialize();

				if (State is Loading)
				{
					queued = _readywaiters.Enqueue(e);
				}
				else if (State is Ready)
				{
					CreateCoinWork(e).ContinueWith(t => e.Complete(t.Exception));

                    queued = true;
				}
				else
					throw new InvalidOperationException("E4593-10: cannot create coin in state [" + State + "].");
			}
			catch (Exception x)
            {
				error = x;
            }

			if (!queued) e.Complete(error);
        }

		private void ProcessInquire(InquireEvent e)
		{

		}

        /// <summary>
        /// Same state handling as Dispatch, applied to melting.
        /// </summary>
        private void ProcessConsumeCoin(MeltEvent e)
        {
            bool queued = false;
            Exception error = null;

            try
            {
                Initialize();

                if (State is Loading)
                {
                    queued = _readywaiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    ConsumeCoinWork(e).ContinueWith(t => e.Complete(t.Exception));

                    queued = true;
                }
                else
                    throw new InvalidOperationException("E4593-10: cannot create coin in state [" + State + "].");
            }
            catch (Exception x)
            {
                error = x;
            }

            if (!queued) e.Complete(error);
        }

		private void ProcessLoadComplete(LoadCompleteEvent e)
        {
			if (State is Loading)
			{
				// Records loaded from the file are only applied in memory, never written again.
				HistoryLoad(e.Result);

				SetState(new Ready());
            }
			else
				ReportUnhandledEvent(e);
        }

		private void ProcessError(ErrorEvent e)
        {
			// Only the first error moves the repository to Failed; later errors in Failed or Final
			// are reported as unhandled.
			if (!(State is Final || State is Failed))
			{
                var error = e.Error.PruneToSignificant();

                Warning(true, "E4593-13: repository failed: " + error.Message);

                SetState(new Failed(error));
			}
			else
				ReportUnhandledEvent(e);
        }

        private void HistoryLoad(HistoryRecord[] records)
        {
			_records.AddRange(records);

			foreach (var r in records) HistoryApply(r);
        }

		private void HistoryApply(HistoryRecord record)
        {
			switch (record.Kind)
			{
				// Add throws if the coin already has an entry, whereas a Melt replaces it; records
				// of kind Unspecified stay in the list but are not applied.
				case HistoryKind.Mint: _activecoins.Add(record.Coin, record); break;
				case HistoryKind.Melt: _activecoins[record.Coin] = record; break;
			}
        }

        private void HistoryInsert(HistoryRecord record)
        {
            try
            {
                // In Ready the record reaches disk before memory, so a failed write leaves the map
                // and list unchanged; in Loading the write is skipped.
                if (State is Ready) HistoryWrite(record);
                else if (!(State is Loading)) throw new InvalidOperationException("E4596-14 cannot write history in state [" + State + "].");

                HistoryApply(record);

                _records.Add(record);
            }
            catch (Exception e)
			{
				// A write failure moves the repository to Failed and also fails the caller's
				// request.
				QueueEvent(new ErrorEvent(e));
				// Rethrowing faults the work task as well, so the caller's event completes with
				// this exception.
				throw;
            }
        }

        private void HistoryWrite(HistoryRecord record)
        {
            // Example: with 4 records held, the next record must carry ID 5.
            Check(record.ID == (_records.Count + 1), "E4593-12: record sequence mismatch.");

            // The second argument opens the file in append mode and creates it if absent.
            using (var writer = new StreamWriter(HistoryFilePath, true))
            {
                // Six space-separated fields; only the account URI may contain a space.
                writer.WriteLine(new[] { record.ID.ToString(), record.Coin, record.Kind.ToString(), record.AccountURI, record.Unit, record.AmountText }.ToSeparatorList(" "));
            }
        }

        private async Task<HistoryRecord[]> LoadWork()
		{
            var snapshots = new List<HistoryRecord>();

			if (File.Exists(HistoryFilePath))
			{
				string line;

				// A malformed line throws here, faulting the task, and LoadComplete turns that
				// into an ErrorEvent.
				using (var reader = new StreamReader(HistoryFilePath)) while ((line = reader.ReadLine()) != null) snapshots.Add(ParseRecord(line));

				Trace(true, "M4602-19: scheme TEST loaded " + snapshots.Count + " record(s).");
            }

			// The whole file is read before the method returns its task.
			return await Task.FromResult(snapshots.ToArray());
        }

		enum HistoryKind { Unspecified, Mint, Melt }

        /// <summary>
        /// Previous links a Melt to the Mint it consumes; it is set only in ConsumeCoinWork and is
        /// not restored from the file.
        /// </summary>
        private class HistoryRecord
        {
            public Int32		ID; // sequence: matching parent required
            public String		Coin;
            public HistoryKind	Kind;
			public String		AccountURI;
            public String		Unit;
            public String		AmountText;
			public HistoryRecord Previous;
        }

		private HistoryRecord ParseRecord(String line)
		{
			var tokens = line.Split(' ');

			// Every line holds at least six space-separated tokens; the account URI, which may hold
			// blanks (a common name), takes all but the first three and the last two.
			Check(tokens.Length >= 6);

			var record = new HistoryRecord();

			// Example: "7 482913 Mint test:K1:A B:main EUR 10" splits into 8 tokens, giving ID 7,
			// coin 482913, kind Mint, account "test:K1:A B:main", unit EUR and amount "10".
			record.ID = Int32.Parse(tokens[0]);
			record.Coin = tokens[1];
			// An unknown kind leaves Kind at Unspecified, because TryParse sets the default on
			// failure and its result is ignored.
			Enum.TryParse(tokens[2], out record.Kind);
			record.AccountURI = String.Join(" ", tokens[3..^2]);
			record.Unit = tokens[^2];
			record.AmountText = tokens[^1];

			return record;
		}

        private void LoadComplete(Task<HistoryRecord[]> task)
        {
            // Exception is non-null only for a faulted task, and only then is task.Result skipped.
            var error = task.Exception;

			if (error != null)
				QueueEvent(new ErrorEvent(error));
			else
				QueueEvent(new LoadCompleteEvent(task.Result));
        }

		private async Task CreateCoinWork(MintEvent e)
		{
			var record = new HistoryRecord();

			// The ID is taken from the current count, matching the sequence check in HistoryWrite.
			record.ID = (_records.Count + 1);
			record.Kind = HistoryKind.Mint;
			record.AccountURI = e.AccountURI;
			// Coins are six-digit numbers from 100000 to 999999; a number already known is drawn
			// again.
			do record.Coin = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
			while (_activecoins.ContainsKey(record.Coin));
			record.Unit = e.Amount.Unit;
			record.AmountText = e.Amount.AmountText;

			// If the write fails this throws, so no result is set and the event completes with the
			// exception.
			HistoryInsert(record);

			var result = new TS4590MintResult();

			result.Coin = record.Coin;
			result.Signature = CreateMinterSignature();

			e.Result = result;

            Log.Create(LogSeverity.success).WithHeader("M4597-25: TEST scheme MINT " + record.Coin + ":").WithFormattedData(record).WithFormattedData(result).Submit();

            await Task.FromResult(0);
        }

        private TS4590Signature CreateMinterSignature()
        {
			return new TS4590Signature()
			{
				Kind = "Minter",
				Signer = "MinterXXX",
				Signature = "R4597-26:TODO:MinterSignature",
			};
        }

        private async Task ConsumeCoinWork(MeltEvent e)
        {
            var result = new TS4590CoinConsumeResult();

			// An unknown coin throws FileNotFoundException, and a coin whose latest record is a
			// Melt fails the Check, so each coin can be consumed once.
			if (!_activecoins.TryGetValue(e.Coin, out var coinrecord)) throw new FileNotFoundException("E4596-15: TEST scheme COIN " + e.Coin + " not found.");

			Check(coinrecord.Kind == HistoryKind.Mint, "E4596-17: TEST scheme COIN " + e.Coin + " was already consumed.");

			var record = new HistoryRecord();

			record.ID = (_records.Count + 1);
			record.Kind = HistoryKind.Melt;
			record.AccountURI = e.AccountURI;
			// Unit and amount come from the mint record, not from the request.
			record.AmountText = coinrecord.AmountText;
			record.Unit = coinrecord.Unit;
			record.Previous = coinrecord;
			record.Coin = e.Coin;

			HistoryInsert(record);

			result.Unit = coinrecord.Unit;
			result.AmountText = coinrecord.AmountText;

			e.Result = result;

            Log.Create(LogSeverity.success).WithHeader("M4597-25: TEST scheme MELT " + record.Coin + ":").WithFormattedData(record).Submit();

            await Task.FromResult(0);
        }

        /// <summary>
        /// Inquiry only reads the map and writes no history: a Mint record gives Minted, a Melt
        /// gives Melted and a missing coin gives NotFound.
        /// </summary>
        private async Task InquireWork(InquireEvent e)
		{
			e.Result = new TS4590CoinInquiryResult();

            if (_activecoins.TryGetValue(e.Parameters.Coin, out var coinrecord))
            {
                e.Result.Disposition = coinrecord.Kind == HistoryKind.Mint ? TransferDisposition.Minted : TransferDisposition.Melted;
            }
            else
				e.Result.Disposition = TransferDisposition.NotFound; 

            // coinrecord is null when the coin was not found.
            Log.Create(LogSeverity.information).WithHeader("M4597-25: TEST scheme INQUIRY " + e.Parameters.Coin + " = " + e.Result.Disposition + ":").WithFormattedData(coinrecord).Submit();

            await Task.FromResult(0);
        }
    }
}
