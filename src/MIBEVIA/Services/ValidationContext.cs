using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Converters;
using Common;
using MIBEVIA.Security;
using MIBEVIA.Exceptions;

namespace MIBEVIA.Services
{
  /// <summary>
  /// Performs validation of blocks from an assumed valid initial balance.
  /// </summary>
  public class ValidationContext :
    Common.Stateful.StatefulObject,
    IAccountValidationService, IDisposable, IAccountValidationContext
  {
    /// <summary>
    /// The value 'true' if bailment is allowed by the scheme.
    /// </summary>
    public bool AllowBailment { get; }

    /// <summary>
    /// The final balance of signed records.
    /// </summary>
    public IEnumerable<Amount> FinalBalance {
      get { return this.Accumulator.Amounts; }
    }

    /// <summary>
    /// Stores the initial balance provided in the minter block.
    /// </summary>
    private Amount[] _initialbalance;

    /// <summary>
    /// Stores the initial signatures provided in the minter block.
    /// </summary>
    private Signature[] _initialsignatures;

    /// <summary>
    /// Contains the accumulated balance of signed block records.
    /// </summary>
    private Lazy<BalanceAccumulator> _accumulator;

    /// <summary>
    /// Validator's effective time.
    /// </summary>
    private readonly Lazy<DateTime> _timestamp;

    /// <summary>
    /// Resolves the scheme manifest being used in validating blocks.
    /// </summary>
    private readonly Lazy<Schemes.ISchemeManifest> _schememanifest;

    private readonly Lazy<ICollection<string>> _unitssupported;

    private readonly Lazy<long> _maximumdenominator;

    protected BalanceAccumulator Accumulator {
      get { return _accumulator.Value; }
    }

    /// <summary>
    /// The <see cref="Services.ISchemeManager"/> provides an abstraction
    /// that is responsible for resolving credential data lookups and
    /// defining the rules for minting and minting transitions.
    /// </summary>
    public ISchemeManager Scheme { get; }

    /// <summary>
    /// Validator's effective time.
    /// </summary>
    public DateTime Timestamp {
      get { return this._timestamp.Value; }
    }

    protected Schemes.ISchemeManifest Manifest {
      get { return this._schememanifest.Value; }
    }

    protected ICollection<string> UnitsSupported {
      get { return this._unitssupported.Value; }
    }

    protected long MaximumDenominator {
      get { return this._maximumdenominator.Value; }
    }

    /// <summary>
    /// Private communications channel between this validator and the given
    /// scheme.
    /// </summary>
    protected Security.ICredential ServiceCredential { get; }

    protected Security.ICredential RequestorCredential { get; }

    public long ID { get; }

    /// <summary>
    /// Creates a ValidationContext.
    /// </summary>
    /// <param name="scheme">The scheme being validated.</param>
    /// <param name="service">Credential of the validation service.</param>
    /// <param name="requestor">Credential of the requestor.</param>
    /// <param name="allowbailment">
    /// A value 'true' if bailment should be allowed by the context.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// An argument is empty.
    /// </exception>
    /// <exception cref="ApplicationException">
    /// The units specified in the scheme manifest are mislabeled.
    /// </exception>
    public ValidationContext(ISchemeManager scheme, Security.ICredential service,
      Security.ICredential requestor, bool allowbailment)
    {
      this.Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
      this.ServiceCredential = service ?? throw new ArgumentNullException(nameof(service));
      this.RequestorCredential = requestor ?? throw new ArgumentNullException(nameof(requestor));

      this.ID = ObjectNumberFactory.GetNextID();

      // requirements
      this.AllowBailment = allowbailment;

      // internal state
      this.InvalidateAccumulator();

      // Lazy, so the effective time is taken on first read rather than at construction.
      this._timestamp = new Lazy<DateTime>(() => UniqueTimeSource.GetUniqueTime());
      this._schememanifest = new Lazy<Schemes.ISchemeManifest>(ValidateSchemeManifest);
      this._unitssupported = new Lazy<ICollection<string>>(ValidateUnitsSupported);
      this._maximumdenominator = new Lazy<long>(ValidateMaximumDenominator);
    }

    public override string ToString()
    {
      return base.ToString() + "(" + this.ID.ToString() + ")";
    }

    private Schemes.ISchemeManifest ValidateSchemeManifest()
    {
      // Blocks synchronously on the manifest lookup. It runs once, on first use of Manifest.
      return this.Scheme.GetManifest().Result;
    }

    private ICollection<string> ValidateUnitsSupported()
    {
      // Unit names are matched exactly, by ordinal comparison. An empty list is a
      // configuration error.
      var units = new HashSet<string>(this.Manifest.GetSupportedUnits(), StringComparer.Ordinal);
      if(units.Count == 0) {
        throw new ApplicationException("E5091-01: scheme " 
          + this.Scheme.SchemeURI.Quote() + " no supported units were found.");
      }
      return units;
    }

    private long ValidateMaximumDenominator()
    {
      var manifest = this.Manifest;
      var maximumdenominator = manifest.ReadProperty("MaximumDenominator");
      if(maximumdenominator == null) {
        // If the manifest does not set MaximumDenominator, the default is 10000.
        return 10000;
      }
      // A value that does not parse as a long is a manifest error rather than a fallback to the
      // default.
      if(!long.TryParse(maximumdenominator, out long value)) {
        throw new Exceptions.SchemeManifestException(
          "E5091-04: scheme manifest contains malformed [MaximumDenominator] value.");
      }
      return value;
    }

    /// <summary>
    /// Invalidates the internal balance accumulator, causing it to be re-created
    /// when the next request for one occurs.
    /// </summary>
    private void InvalidateAccumulator()
    {
      // Replaces the lazy instance, so the next access rebuilds the balance from _initialbalance
      // and drops any records added since.
      this._accumulator = new Lazy<BalanceAccumulator>(ValidateAccumulator);
    }

    private BalanceAccumulator ValidateAccumulator()
    {
      // Built lazily from _initialbalance, so the initial balance has to be set before the first
      // read of Accumulator, FinalBalance or AreFundsAvailable.
      return new BalanceAccumulator(this._initialbalance);
    }

    void IAccountValidationService.SetInitialBalance(IEnumerable<Amount> balance, IEnumerable<Signature> signatures)
    {
      // The initial balance can only be set before any block is validated. Null inputs become
      // empty arrays.
      if(this.State is Initial) {
        this._initialbalance = balance?.ToArray() ?? new Amount[0];
        this._initialsignatures = signatures?.ToArray() ?? new Signature[0];
      } else {
        throw new InvalidOperationException("E4565-09: bad validation state.");
      }
    }

    byte[] IAccountValidationService.AcceptBlocks(Block[] blocks)
    {
      int index;
      Block block;

      byte[] digest = null;
      for(index = 0; index < blocks.Length; index++) {
        block = blocks[index];
        var islast = blocks.Length == (index + 1);
        digest = this.ValidateBlock(block);
        try {
          this.AcceptBlock(block, digest, islast);
        }
        catch(Exception e) {
          // Wraps failures from AcceptBlock with a short form of the block digest. Sequence and
          // link errors from ValidateBlock are raised directly, without this wrapper.
          throw new ValidatorArgumentException(
            "E2054-26: VX validator block " + DigestFormatter.To7String(digest) + " failed.", e);
        }
      }

      // Returns the digest of the last block, or null when the array is empty.
      return digest;
    }

    bool IAccountValidationContext.AllowBailment {
      get { return this.AllowBailment; }
    }

    void IAccountValidationContext.Add(Amount amount, int factor)
    {
      this.Accumulator.Add(amount, factor);
    }

    public bool AreFundsAvailable(IEnumerable<Amount> amount)
    {
      return this.Accumulator.AreFundsAvailable(amount);
    }

    private byte[] ValidateBlock(Block block)
    {
      if(this.State is Initial) {
        // The chain can only start at sequence 0. A submission that begins at any other block is
        // rejected before any digest is computed.
        if(block.Sequence == 0) {
          this.SetState(new FirstBlock(block));
        } else {
          throw new ValidatorArgumentException(
            "E2055-10: VX validator expected head block.");
        }
      } else if(this.State is AcceptedBlock accepting) {
        // Each block must carry the next sequence number and name the digest of the accepted block
        // in Previous. A gap, a repeat or a broken link stops the whole submission.
        if((accepting.Block.Sequence + 1) != block.Sequence) {
          throw new ValidatorArgumentException(
            "E2054-15: VX validator block sequence mismatch.");
        } else if(accepting.ID.SequenceEqual(block.Previous)) {
          this.SetState(new SubsequentBlock(accepting, block));
        } else {
          throw new ValidatorArgumentException(
            "E2054-16: VX validator block sequence.");
        }
      } else {
        throw new InvalidOperationException("E3197-01: VX validator state [" + this.State?.ToString() + "] unexpected.");
      }

      /*
       * Compute the digest of the submitted block.
       */
      return SecurityConverter.GetBlockTBSHash(block);
    }

    private byte[] ComputeBlockDigest(Block block)
    {
      var p = new Block() {
        Sequence = block.Sequence,
        Previous = block.Previous,
        Records = block.Records
      };
      return SecurityConverter.GetBlockTBSHash(p);
    }

    private Task<Security.ICredential> CredentialLookup(CredentialData cdata)
    {
      return this.Scheme.LookupCredential(cdata.GetKeyIdentifier());
    }

    /// <summary>
    /// A signed block.
    /// </summary>
    /// <param name="block">A block identified for acceptance.</param>
    /// <param name="islast">
    /// A value 'true' if this is the last block submitted.
    /// </param>
    private void AcceptBlock(Block block, byte[] id, bool islast)
    {
      /*
       * Ensure that this state can accept the presented block.
       */
      if(!(this.State is ReadyToAccept ready && ready.CanAccept(block))) {
        throw new ValidatorArgumentException(
          "E2055-05: VX validator was not ready to accept block.");
      }

      // Unit and fraction rules are checked before the state changes, so a block that breaks them
      // leaves the context in its ready state.
      this.AcceptSchemeRules(block);

      /*
       * Change to validating state.
       */
      var current = new ValidatingBlock(id, block);
      this.SetState(current);

      /*
       * Accept block signatures.
       */
      var accumulator = new BalanceAccumulator(this.Accumulator.Amounts);
      accumulator.WithRecords(block.Records);
      // Only the last block of the submission is verified in LAST mode. Every earlier block uses
      // VALIDATION mode.
      var status = new BlockSignatureValidator(this.CredentialLookup, islast ? BlockValidationMode.LAST : BlockValidationMode.VALIDATION)
        .WithBalanceAmounts(accumulator.Amounts)
        .WithCredential(this.RequestorCredential)
        .WithScheme(this.Scheme)
        .WithBlock(block)
        .VerifySignatures().Result;

      // A failed signature check stops the block before any record is applied, so the balance
      // stays as it was after the previous block.
      if(!status.IsValid) {
        throw new ValidatorArgumentException(
          "E5064-24: signature validation failed.", status.Error);
      }

      /*
       * Accept records.
       */
      this.AcceptRecords(current, block.Records, islast);

      /*
       * Concludes block acceptance.
       */
      if(islast) {
        // After the last block the state becomes FinalBlock, which ValidateBlock does not accept,
        // so this context validates only one submission.
        this.SetState(new FinalBlock(current));
      } else {
        this.SetState(new AcceptedBlock(current));
      }
    }

    private void AcceptSchemeRules(Block block)
    {
      /*
       * All vouchers in a transaction must specify one of the units supported by the scheme manifest. The
       * denominator of a fraction must divide the maximum denominator, which is 10000 unless the scheme manifest
       * specifies another, and the numerator must be positive.
       */
      foreach(Amount amount in block.Records.OfType<FinancialRecord>().SelectMany(r => r.Vouchers)) {
        /*
         * Check units against those specified by the scheme.
         */
        if(!this.UnitsSupported.Contains(amount.Unit)) {
          throw new Exceptions.ValidatorCheckException("E5091-05: unsupported unit " + amount.Unit.Quote() + ".");
        }
        // Accepts the denominator only when it divides MaximumDenominator, so its GCD with the
        // maximum is itself. With the default 10000, a denominator of 400 passes because
        // GCD(10000, 400) is 400, while 300 fails because GCD(10000, 300) is 100.
        if(amount.Denominator != this.MaximumDenominator.GCD(amount.Denominator)) {
          throw new Exceptions.ValidatorCheckException("E5091-07: denominator not allowed.");
        }
        // Zero and negative numerators are rejected here, after the unit and denominator checks,
        // so an unsupported unit is reported first.
        if(amount.Numerator <= 0) {
          throw new Exceptions.ValidatorCheckException("E5091-06: invalid numerator.");
        }

        /*
         * Only vouchers with reduced fractions are accepted as valid.
         */
        if(1 < amount.Denominator.GCD(amount.Numerator)) {
          throw new Exceptions.ValidatorCheckException("E5091-08: unreduced fraction " + amount.Numerator + "/" + amount.Denominator + ".");
        }
      }
    }

    private bool IsMinterTransitionSignature(Signature signature)
    {
      return signature.Kind == SignatureKind.MinterTransition;
    }

    private IEnumerable<Signature> ValidateSignaturesAvailable(IEnumerable<Signature> signatures)
    {
      if(signatures == null ||  !signatures.Any()) {
        throw new ValidatorSignatureException(
          "E2054-24: VX validator missing signatures.");
      }
      return signatures;
    }

    private void AcceptRecords(BlockState current, IEnumerable<Record> records, bool last)
    {
      foreach(Record record in records) {
        // Each record gets its own procedure bound to this context, and it updates the balance
        // through IAccountValidationContext.Add.
        var procedure = new ValidationProcedure(this);
        procedure.Submit(record);
      }
    }

    /// <summary>
    /// Base type for states which supports a validation context.
    /// </summary>
    private abstract class BlockState : Common.Stateful.StatefulObject.StateBase
    {
      public readonly byte[] ID;
      public readonly Block Block;

      protected BlockState(byte[] id, Block block)
      {
        this.ID = id;
        this.Block = block;
      }

      protected BlockState(BlockState s)
      {
        this.ID = s.ID;
        this.Block = s.Block;
      }
    }

    /// <summary>
    /// State in which a <see cref="Block"/> may be accepted.
    /// </summary>
    private class ReadyToAccept : Common.Stateful.StatefulObject.StateBase
    {
      private readonly Block _block;

      public ReadyToAccept(Block block)
      {
        this._block = block;
      }

      public bool CanAccept(Block block)
      {
        // Compares references, not contents, so only the exact Block object placed in the ready
        // state by ValidateBlock can be accepted. An equal copy is refused.
        return this._block == block;
      }
    }

    /// <summary>
    /// State in which the first <see cref="Block"/> may be accepted.
    /// </summary>
    private class FirstBlock : ReadyToAccept
    {
      public FirstBlock(Block block) : base(block) { }
    }

    /// <summary>
    /// State in which a <see cref="Block"/> begins a contract.
    /// </summary>
    private class StartingBlock : ReadyToAccept
    {
      public StartingBlock(Block block) : base(block) { }
    }

    /// <summary>
    /// State in which the next <see cref="Block"/> may be accepted.
    /// </summary>
    private class SubsequentBlock : ReadyToAccept
    {
      public SubsequentBlock(AcceptedBlock previous, Block block) : base(block) { }
    }

    private class ValidatingBlock : BlockState
    {
      public ValidatingBlock(byte[] id, Block block) : base(id, block) { }
    }

    private class AcceptedBlock : BlockState
    {
      public AcceptedBlock(ValidatingBlock validating) : base(validating) { }
    }

    private class FinalBlock : BlockState
    {
      public FinalBlock(ValidatingBlock validating) : base(validating) { }
    }
  }
}
