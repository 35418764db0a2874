/*
 * Declares the shared enums for languages, response and action codes, audit actions, notification
 * keys, fee and transaction types, channels and order sources.
 */
namespace Common.Constants
{
    /// <summary>
    /// English and Arabic are aliases with the same values, 1 and 2, so GetCulture's test for Ar
    /// also matches Arabic.
    /// </summary>
    public enum CUBELang { En = 1, English = En, Ar = 2, Arabic = Ar }

    public enum MiGSResponseCodes { Accepted = 0, Declined = 1 }

    /// <summary>
    /// Success takes MiGSResponseCodes.Accepted, so its value is 0.
    /// </summary>
    public enum InternalTransactionResponseCodeEnum { Success = MiGSResponseCodes.Accepted, BusinessException = 2 }

    public enum MWActionCodeEnum { Approved = 0, ReversalRequest = 1 }

    public enum ActionCodes { Success = 0, Error = 1 }

    public enum PipelineActions { Add = 1, Update = 2, Delete = 3 }

    public enum PipelineOperations { Add = 1, Update = 2, Delete = 3 }

    /// <summary>
    /// Member names are resource keys: GetNotificationMessage looks a text up by the name, e.g.
    /// "TopUpRefund", so renaming a member needs the resource key renamed too.
    /// </summary>
    public enum NotificationMessagesEnum { CashOutAccepted, TopUpRefund, TopUpCompleted, CashedOutCompleted, CashedoutRefundCompleted, R2PMessage }

    public enum TransactionFeeType { SellerCommission = 1, TipAmount = 2 }

    /// <summary>Transaction.Reported: the highest state of a transaction's notifications.</summary>
    public enum ReportedState { NotReported = 0, NoNotifyUrl = 1, Pending = 2, Reported = 3, Failed = 4 }

    /// <summary>
    /// Numbers are explicit and not contiguous, e.g. 9 and 15 to 26 have no member.
    /// </summary>
    public enum TransactionTypeLookup
    {
        BankToWalletSend = 5, QRPaymentPresentment = 6, M2MReceive = 7, Payment = 8, M2MSend = 10, M2MRefundReceive = 11,
        Refund = 12, PaymentRefund = 13, M2MRefundSend = 14, CashIn = 27, CashOut = 28, TopUp = 29
    }

    public enum TransactionChannel { Web = 1, Mobile = 2 }

    public enum OrderSources { Csharp = 1, MerchantWebsite = 2 }

    public enum BraroNiaTxnSource { Card = 1, MerchantWallet = 2 }
}
