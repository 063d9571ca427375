/*
 * Validates a request's account blocks and signs the result as a validator. Each call builds a
 * transaction context seeded with the last block's signatures and a book validation context that
 * knows whether the account is a bailment account. It sets the starting balance, accepts the
 * blocks and checks funds unless bailment is allowed. It then signs the last block together with
 * the final balance. Failures are recorded on the context and rethrown, and both contexts are
 * disposed either way.
 */
namespace MIBEVIA.Services.Abstract
{
    using Common;
    using Common.Stateful;
    using MIBEVIA.Data;
    using MIBEVIA.Data.Network;
    using MIBEVIA.Diagnostics;
    using MIBEVIA.Exceptions;
    using MIBEVIA.Messages;
    using MIBEVIA.Schemes;
    using MIBEVIA.Security;
    using MIBEVIA.Serialization;

    public abstract class ValidatorService : ServiceBase, IValidatorService
    {
        /// <summary>
        /// Adds nothing to ServiceContext; it exists so the validator has a concrete context with
        /// no method name.
        /// </summary>
        private class ValidatorTransactionContext : ServiceContext
        {
            public ValidatorTransactionContext(ValidatorService service)
                : base(service)
            {
            }
        }

        /// <inheritdoc/>
        public Task<ValidationResponse> Validate(ValidationRequest request)
        {
            Block[] blocks;
            ValidatorTransactionContext? context = null;
            IAccountValidationService? validator = null;
            var response = new ValidationResponse();

            try
            {
                context = new ValidatorTransactionContext(this);

                // Subclasses can change the block list through ValidateBlocks; the array is taken
                // once because Last is read several times.
                blocks = ValidateBlocks(request.Blocks).ToArray();

                // The account signature, credential and identifier all come from the last block's
                // signatures.
                context.SetSignatures(blocks.Last().Signatures);

                validator = CreateBookValidationContext(context);
                // The starting balance and its signatures must be set before any blocks are
                // accepted.
                validator.SetInitialBalance(request.Balance, request.Signatures);

                if (validator.AllowBailment)
                    context.ReportMessage($"M5188-01: account is a bailment account.");




                // Blocks are accepted as one array, and the returned identifier is only used in
                // the success trace.
                var finalid = validator.AcceptBlocks(blocks);

                // Bailment accounts skip the funds check; all other accounts fail with
                // InsufficientFundsException when funds are not available.
                if (!validator.AllowBailment)
                {
                    if (!validator.AreFundsAvailable())
                        throw new InsufficientFundsException($"E2054-17: insufficient funds.");
                }

                // The validator signs the last block with the balance and timestamp taken from the
                // validation context after all blocks were accepted.
                var signature = ComputeValidatorSignature(blocks.Last(), validator.FinalBalance, validator.Timestamp);
                response.Signatures = new()
                {
                        signature,
                };

                Trace(true, LogSeverity.success, $"M5063-25: VX validator accepted account {context.AccountIdentifier.To20String()} block #{blocks.Last().Sequence} {finalid.To7String()}:", response.ToDebugString());
            }
            catch (Exception ex)
            {
                // Recording the error on the context puts it into the log written when the context
                // is disposed in finally.
                context!.SetFailed(ex);
                throw;
            }
            finally
            {
                // The validator is disposed before the context, so the context log is written
                // last.
                validator?.Dispose();

                context?.Dispose();
            }

            // All work runs synchronously; the task is already complete when it is returned.
            return Task.FromResult(response);
        }

        protected IAccountValidationService CreateBookValidationContext(ServiceContext context)
        {
            // Blocks the calling thread until the scheme answers whether this account identifier
            // is a bailment account.
            var bail = Scheme.IsBailmentAccount(context.AccountIdentifier).Result;
            return new ValidationContext(Scheme, Credential, context.AccountCredential, bail);
        }

        /// <summary>
        /// Signs the scheme, the block, the balance amounts and the timestamp with this service's
        /// credential as a Validator signature.
        /// </summary>
        protected Signature ComputeValidatorSignature(Block block, IEnumerable<Amount>? bamounts, DateTime timestamp)
        {
            return new SignatureFormatter()
                .WithScheme(Scheme)
                .WithBlock(block)
                .WithBalanceAmounts(bamounts)
                .WithTimestamp(timestamp)
                .ComputeSignature(Credential, SignatureKind.Validator);
        }

        /// <summary>
        /// Provides custom logic to modify the validator's block list.
        /// </summary>
        /// <remarks>
        /// This is an extensibility point that can be used to introduce additional logic.
        /// </remarks>
        /// <param name="blocks">The original list of blocks.</param>
        /// <returns>The updated list of blocks, default is no change.</returns>
        protected virtual IEnumerable<Block> ValidateBlocks(IEnumerable<Block> blocks) => blocks;
    }
}
