/*
 * Defines the database entity classes: merchants, terminals and their link table, wallet accounts,
 * notification channels, users, transactions with their types, fees and refund records, QR orders,
 * shadow balances, configuration rows and logs. The classes hold data only. The code that reads
 * them joins on keys: a ShadowBalance is found by MerchantRefId and CurrencyId, a Merchant by
 * MerchantRefId, and an ExceptionLog points to its CommunicationLog through CommunicationLogId.
 */
using System;

namespace Common.DbPropertyLayer
{
    public class Merchant
    {
        /// <summary>
        /// Key used by MerchantDBHelper.GetMerchant, db.Merchant.Find and the shadow balance
        /// lookup; MerchantId below is a separate decimal number, and it is what the bank e-mail
        /// shows.
        /// </summary>
        public int MerchantRefId { get; set; }
        public decimal MerchantId { get; set; }
        public string MerchantName { get; set; }
        public long? BankId { get; set; }
        /// <summary>
        /// Copied unchanged into FetchMerchantChannelRes.WalletAccountId.
        /// </summary>
        public long? WalletAccountId { get; set; }
        /// <summary>
        /// Passed to GetMerchantChannel in place of a MerchantRefId, so an aggregator's channel is
        /// stored under its id as if it were a merchant.
        /// </summary>
        public int? AggregatorId { get; set; }
        /// <summary>The merchant this one is a branch of.</summary>
        public int? ParentMerchantRefId { get; set; }
        public bool IsActive { get; set; }
        public bool? IsSVAAccount { get; set; }
        public bool IsPresentment { get; set; }
        /// <summary>Merchant discount rate, percent of the amount.</summary>
        public decimal? MDR { get; set; }
    }

    public class Terminal
    {
        /// <summary>
        /// NodeId is the key that TerminalMerchant and transactions refer to; TerminalId is the
        /// decimal number written in the bank e-mail.
        /// </summary>
        public int NodeId { get; set; }
        public decimal TerminalId { get; set; }
        public string Name { get; set; }
        public long? WalletAccountId { get; set; }
        public string SID { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// Links a terminal's NodeId to a merchant's MerchantRefId, with an optional branch.
    /// </summary>
    public class TerminalMerchant
    {
        public int Id { get; set; }
        public int NodeId { get; set; }
        public int MerchantRefId { get; set; }
        public int? MerchantBranchId { get; set; }
    }

    public class WalletAccount
    {
        public long Id { get; set; }
        public string AccountNumber { get; set; }
        public string AccountName { get; set; }
        public bool IsParent { get; set; }
    }

    /// <summary>
    /// FetchMerchantChannel copies NotifyURL and NotifySecretKey without change, so the key leaves
    /// there still in its stored form.
    /// </summary>
    public class MerchantChannel
    {
        public int Id { get; set; }
        public int MerchantRefId { get; set; }
        public string NotifyURL { get; set; }
        /// <summary>RC4-encrypted (hex) secret key that signs the notifications.</summary>
        public string NotifySecretKey { get; set; }
    }

    public class UserProfile
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int? MerchantRefId { get; set; }
        public int? TerminalNodeId { get; set; }
        public string FBToken { get; set; }
        public string Lang { get; set; }
    }

    public class UserNotification
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public long? TransId { get; set; }
        public long? PWMSTransId { get; set; }
        public int? MerchantRefId { get; set; }
        public string Message { get; set; }
        public string MessageAr { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string ISOQR { get; set; }
        public bool IsPaid { get; set; }
    }

    public class Transaction
    {
        public long ID { get; set; }
        public DateTime? Date { get; set; }
        public decimal? Amount { get; set; }
        public decimal MerchantId { get; set; }
        public int MerchantRefId { get; set; }
        public int? MerchantBranchId { get; set; }
        public decimal TerminalId { get; set; }
        public int? TerminalNodeId { get; set; }
        public int? AggregatorId { get; set; }
        public int? CurrencyId { get; set; }
        public int ResponseCode { get; set; }
        public int TxnTypeId { get; set; }
        public string Mobile { get; set; }
        public string ExternalReceiptNo { get; set; }
        public string CardHolderName { get; set; }
        public string TahweelSchemeName { get; set; }
        public long? OriginalTxnId { get; set; }
        public bool IsRefunded { get; set; }
        public string OrderId { get; set; }
        public string URN { get; set; }
        public string ExtraInformation { get; set; }
        /// <summary>
        /// Holds a ReportedState number; SendNotificationToMerchant.Notifiy returns 3, Reported,
        /// after a successful post.
        /// </summary>
        public int? Reported { get; set; }

        /// <summary>
        /// MemberwiseClone copies every property into a new object; all of them are value types or
        /// strings, so changing the copy leaves the original as it was. The result is typed object
        /// and must be cast back to Transaction.
        /// </summary>
        public object Shallowcopy()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// ValidateShadowBalance reads IsDebit from CacheManager's list of these rows; a type id with
    /// no row counts as not debit.
    /// </summary>
    public class TransactionTypes
    {
        public int TransactionTypeId { get; set; }
        public string Name { get; set; }
        public string ProcessingCode { get; set; }
        public string MessageTypeID { get; set; }
        public bool IsRefund { get; set; }
        /// <summary>The amount leaves the merchant's wallet.</summary>
        public bool IsDebit { get; set; }
    }

    public class TransactionFee
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public decimal Amount { get; set; }
        public int FeeType { get; set; }
        public DateTime Date { get; set; }
    }

    public class QROrder
    {
        public long Id { get; set; }
        public string OrderId { get; set; }
        public string MerchantReference { get; set; }
        public int? OrderSource { get; set; }
        public long? TransactionId { get; set; }
        public long? PWMSTxnId { get; set; }
        public string AdditionalDataField { get; set; }
        public long Validity { get; set; }
        public int? MerchantRefId { get; set; }
        public int? TerminalNodeId { get; set; }
    }

    /// <summary>
    /// Looked up per merchant and currency with FirstOrDefault, so only the first matching row is
    /// used.
    /// </summary>
    public class ShadowBalance
    {
        public int Id { get; set; }
        public int MerchantRefId { get; set; }
        public int CurrencyId { get; set; }
        /// <summary>Piasters, as are the limits; a limit of 0 is no limit.</summary>
        public decimal Balance { get; set; }
        /// <summary>
        /// Compared with a strict &gt;, so an amount equal to TransactionLimit, or a balance that
        /// lands exactly on BalanceLimit, passes.
        /// </summary>
        public decimal BalanceLimit { get; set; }
        public decimal TransactionLimit { get; set; }
    }

    /// <summary>
    /// ShadowBalanceSuccess checks for an existing row first and so adds at most one row per TxnId.
    /// </summary>
    public class AMSTransaction
    {
        public long Id { get; set; }
        public long TxnId { get; set; }
        public int MerchantRefId { get; set; }
        /// <summary>
        /// Transaction amount plus fee plus tip, e.g. 10000 + 200 + 100 = 10300 piasters.
        /// </summary>
        public decimal ConsumerAmount { get; set; }
        /// <summary>
        /// The value the shadow balance moves by, subtracted for debit types and added for all
        /// others.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal? MDRValue { get; set; }
    }

    public class RefundShadowBalance
    {
        public long Id { get; set; }
        public long TxnId { get; set; }
        public decimal RunningDR { get; set; }
        public int RunningDRCount { get; set; }
    }

    public class RefundTransactionDetails
    {
        public long Id { get; set; }
        public long OriginalTxnId { get; set; }
        public string RefundReason { get; set; }
        public int RefundSource { get; set; }
        public string RefundUserCreatorId { get; set; }
    }

    public class Currency
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public int DecimalFraction { get; set; }
    }

    /// <summary>
    /// Name matches a ConfParameterConstants value; BankId lets a row belong to one bank, as
    /// GetConfParameterValue takes a bank id.
    /// </summary>
    public class ConfParameter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public long? BankId { get; set; }
    }

    public class Audit
    {
        public int Id { get; set; }
    }

    public class AuditactionLog
    {
        public long Id { get; set; }
        public int AuditId { get; set; }
        public string ActionValue { get; set; }
        public DateTime ActionDate { get; set; }
        public string ActionName { get; set; }
        public int? PipelineId { get; set; }
        public string OldDataUpdateSerialized { get; set; }
        public int? ActionType { get; set; }
        public int? OperationType { get; set; }
        public string Destination { get; set; }
        public long BankId { get; set; }
    }

    /// <summary>
    /// One row per saved operation call: FillCommunicationLogObj sets the ids, and
    /// SaveCommunicationLogsAndExceptionLogs fills the date, operation name, PWMS transaction id,
    /// language and the six request and response texts.
    /// </summary>
    public class CommunicationLog
    {
        public long Id { get; set; }
        public DateTime CreatedDate { get; set; }
        public string OperationName { get; set; }
        public string RequestDateTime { get; set; }
        public int? MerchantRefId { get; set; }
        public int? TerminalNodeId { get; set; }
        public long? TransactionLogId { get; set; }
        public long? PWMSTxnId { get; set; }
        public string InternalRequest { get; set; }
        public string InternalResponse { get; set; }
        public string ExternalRequest { get; set; }
        public string ExternalResponse { get; set; }
        public string AdditionalExternalRequest { get; set; }
        public string AdditionalExternalResponse { get; set; }
        public string ResponseCommunication { get; set; }
        public string UnmaskedResponseCommunication { get; set; }
        public long ResponseTime { get; set; }
        /// <summary>
        /// Stores the CUBELang number, 1 or 2.
        /// </summary>
        public int? RequestLanguage { get; set; }
        public string FromContext { get; set; }
        public string ToContext { get; set; }
        public string RemoteIp { get; set; }
        public int HostId { get; set; }
        public string OperationId { get; set; }
    }

    /// <summary>
    /// Rows are built from ExceptionDetails, so ExceptionType is the full type name and StackTrace
    /// may be null.
    /// </summary>
    public class ExceptionLog
    {
        public long Id { get; set; }
        public long? CommunicationLogId { get; set; }
        public DateTime Date { get; set; }
        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
