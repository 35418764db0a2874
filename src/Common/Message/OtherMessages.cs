/*
 * Declares request and response classes for the merchant channel lookup, shadow balance checks,
 * merchant saving, payment notifications, pay interface and invoice status calls, and payment
 * order confirmation. They carry data only. ValidateShadowBalance parses the string amounts of
 * ValidateShadowBalanceReq, and SendNotificationToMerchant signs and posts a NotifyPaymentReq.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Framework.Definitions;

namespace Common.Message.Framework.core
{
    public class FetchMerchantChannelReq
    {
        /// <summary>
        /// Must be set: FetchMerchantChannel reads its wallet, presentment flag and ids with no
        /// null check.
        /// </summary>
        public Merchant Merchant { get; set; }
    }

    public class FetchMerchantChannelRes
    {
        public long? WalletAccountId { get; set; }
        public bool IsPresentment { get; set; }
        public string NotifyURL { get; set; }
        public string NotifySecretKey { get; set; }
        /// <summary>
        /// From the aggregator's channel; null when the merchant has no aggregator or the
        /// aggregator has no channel.
        /// </summary>
        public string AggNotifyURL { get; set; }
        public string AggNotifySecretKey { get; set; }
    }

    public class RefundShadowBalanceReq
    {
        public long TxnId { get; set; }
        public decimal RefundTrxnAmount { get; set; }
        public int MethodId { get; set; }
    }
}

namespace Common.Message.BalanceManagement
{
    public class ValidateShadowBalanceReq
    {
        /// <summary>
        /// Must be set; its MerchantRefId, together with CurrencyId, picks the shadow balance row.
        /// </summary>
        public Merchant CurrentMerchant { get; set; }
        public Transaction Transaction { get; set; }
        /// <summary>
        /// ShadowBalanceSuccess uses this id so that the AMS row is added and the balance moved
        /// only once.
        /// </summary>
        public long TrxnId { get; set; }
        public int TxnTypeId { get; set; }
        public int CurrencyId { get; set; }
        public string TerminalId { get; set; }
        /// <summary>Amounts in piasters.</summary>
        public string TxnAmount { get; set; }
        /// <summary>
        /// The amount strings are parsed with decimal.Parse in the invariant culture: null throws
        /// ArgumentNullException and non-numeric text a FormatException. ShadowBalanceSuccess needs
        /// all three; the check reads only TxnAmount.
        /// </summary>
        public string FeeAmount { get; set; }
        public string TipAmount { get; set; }
        /// <summary>
        /// Debit types subtract it from the shadow balance, all others add it.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal? MDRValue { get; set; }
        public bool IsShadowUpdated { get; set; }
    }

    public class ValidateShadowBalanceRes
    {
        public bool Success { get; set; }
        /// <summary>
        /// Set true as soon as a shadow balance row is found, even when the check then fails.
        /// </summary>
        public bool IsShadowUpdated { get; set; }
        /// <summary>0 when the balance failed the check, else the transaction limit that was passed.</summary>
        public int TransactionLimitStatus { get; set; }
        public string ErrorMessage { get; set; }
    }
}

namespace Common.Message.MerchantMessages
{
    public class SaveMerchantReq
    {
        public WalletAccount MerchantWalletAccount { get; set; }
    }
}

namespace Common.Message.IntegrationMessages
{
    /// <summary>
    /// Notifiy clears SecureHash, then signs every property whose value is not null or blank.
    /// Adding a property changes the text the merchant must hash.
    /// </summary>
    public class NotifyPaymentReq
    {
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string AuthorizationDateTime { get; set; }
        public TransactionTypeLookup TxnType { get; set; }
        public string Message { get; set; }
        public string PaidThrough { get; set; }
        public string SystemReference { get; set; }
        public string NetworkReference { get; set; }
        public string MerchantReference { get; set; }
        public string OriginalTxnId { get; set; }
        public string Amount { get; set; }
        public string Tip { get; set; }
        public string AdditionalFees { get; set; }
        public string Currency { get; set; }
        public string PayerAccount { get; set; }
        public string PayerName { get; set; }
        public string ActionCode { get; set; }
        public string SID { get; set; }
        public string Token { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Set by Notifiy; any value passed in is overwritten.
        /// </summary>
        public string SecureHash { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.PayInterface
{
    public class CheckStatusReq
    {
        public string OrderKey { get; set; }
    }

    public class CheckStatusRes
    {
        public bool Success { get; set; }
        public int OrderStatus { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.Invoice
{
    public class OrderDetailsInqExternalReq
    {
        public long OrderId { get; set; }
        public string POID { get; set; }
    }

    public class OrderDetailsInqExternalRes
    {
        public bool Success { get; set; }
        public long Id { get; set; }
        public int OrderStatus { get; set; }
        public int MaxNumberOfPayment { get; set; }
        public int NumberOfPayment { get; set; }
    }

    public class CancelPaymentOrderExReq
    {
        public long OrderId { get; set; }
        public OrderPaymentStatus Status { get; set; }
    }

    public class CancelPaymentOrderExRes
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

namespace Common.Message.CubeMessages.PayLink
{
    /// <summary>
    /// Inherits DateTimeLocalTrxn and SecureHash from PWMSRequestBase.
    /// </summary>
    public class ConfirmPaymentOrderReq : Common.Message.PWMSMessages.PWMSRequestBase
    {
        public string OrderId { get; set; }
        public string PaymentRefNumber { get; set; }
        public string BraroNiaTxnSource { get; set; }
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
    }

    public class ConfirmPaymentOrderRes : Common.Message.PWMSMessages.PWMSResponseBase
    {
        public bool Success { get; set; }
    }
}
