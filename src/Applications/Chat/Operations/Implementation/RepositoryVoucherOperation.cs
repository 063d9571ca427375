/*
 * Handles the REPOSITORY voucher command. voucher-options returns an empty result, while
 * voucher-push, voucher-setup and voucher-inquiry copy the command's fields into a repository
 * control instruction, run it, and turn the limits and purchases it reports into a
 * RepositoryVoucherResult. Failures are kept for tracing in the finally block and rethrown.
 */
using DORLERIA.Shell.Model;

using CUBE4265.Converters;

using System;
using System.Threading.Tasks;

using Common;

using Applications.Chat;
using Applications.Chat.Data;
using Applications.Chat.Diagnostics;
using Applications.Chat.Operations.Abstract;

namespace Applications.Chat.Operations.Implementation;

internal class RepositoryVoucherOperation
  : Operation
{
  public override string ActionCode
    => this.Command.Action;

  public RepositoryVoucherCommand Command
    => (RepositoryVoucherCommand)this.Context.Command;

  public override string CommandName
    => "REPOSITORY";

  public RepositoryVoucherOperation(OperationContext context)
    : base(context) { }

  /// <summary>
  /// The summary is also shown when the voucher trace flag is enabled.
  /// </summary>
  protected override bool ShowSummary
    => base.ShowSummary || typeof(RepositoryVoucherOperationTraceFlag).IsTraceEnabled();

  public override async Task Execute()
  {
    Exception error = null;

    try
    {
      switch (this.ActionCode)
      {
        case "voucher-options":
          this.VoucherOptions();
          break;

        case "voucher-push":
        case "voucher-setup":
        case "voucher-inquiry":
          await this.InvokeRepositoryControl();
          break;

        default:
          throw new ArgumentException($"E4962-03: repository voucher action {this.ActionCode.Quote()} was not supported.");
      };
    }
    catch (Exception failure)
    {
      error = failure;
      throw failure.PreserveStackTrace();
    }
    finally
    {
      if (this.ShouldTrace(error))
        this.TraceResult(
          this.Command,
          error,
          "R4951-09",
          null, 
          LogSeverity.debug);
    }
  }

  private void VoucherOptions()
  {
    var result = new RepositoryVoucherResult();

    this.AddResult(result);
  }

  private async Task InvokeRepositoryControl()
  {
    var instruction = new RepositoryControlInstruction();

    instruction.Action = this.ActionCode;
    instruction.ActorUserName = this.Command.ActorUserName;
    // The command's location is resolved through RM before the instruction runs.
    instruction.Repository = this.RM.GetRepositoryLocator(this.Command.Location);
    instruction.CapacityRequested = this.Command.CapacityRequested;
    instruction.QuotaRequested = this.Command.QuotaRequested;
    instruction.VoucherCode = this.Command.VoucherCode;
    instruction.Verbose = true;

    await instruction.ExecuteAsync(this);

    var result = new RepositoryVoucherResult();

    result.Repository = instruction.Repository.Location;
    result.UserName = instruction.ActorUserName;
    result.CapacityLimit = CapacityConverter.FormatCapacity(instruction.CapacityLimit);
    result.QuotaLimit = CapacityConverter.FormatQuota(instruction.QuotaLimit);
    result.ErrorMessage = instruction.ErrorMessage;

    // When the instruction reports an error, only the repository, user, limits and message are
    // filled, and the purchase fields keep their defaults.
    if (null == result.ErrorMessage)
    {
      // Purchasing stays possible while either limit is positive; with both at 0, the used-up
      // indication is set.
      result.CanPurchase = (0 < instruction.CapacityLimit) || (0 < instruction.QuotaLimit);

      if (!result.CanPurchase)
        result.IndicationRID = "{CHAT.R.RepositoryVoucher.UsedUp}";

      result.CapacityPurchased = CapacityConverter.FormatCapacity(instruction.CapacityPurchased);
      result.QuotaPurchased = CapacityConverter.FormatQuota(instruction.QuotaPurchased);
      // FromVoucher is set when the instruction reports a positive voucher ID, and
      // PurchaseSuccessful when any capacity or quota was purchased.
      result.FromVoucher = (0 < instruction.VoucherID);
      result.PurchaseSuccessful = (0 < instruction.CapacityPurchased) || (0 < instruction.QuotaPurchased);
    }

    this.AddResult(result);
  }
}
