/*
 * Declares the request and response classes of the PWMS operations. Every request derives from
 * PWMSRequestBase, so it carries a local transaction time and a secure hash. Every response
 * derives from PWMSResponseBase, with an action code and a message. The classes carry data only,
 * except StringBuilderConverter, which Newtonsoft.Json uses for WalletTrxnRes.MessageToBeLogged so
 * that the builder travels as a plain JSON string and is rebuilt when read.
 */
using System;
using System.Text;
using Framework.Definitions;
using Newtonsoft.Json;

namespace Common.Message.PWMSMessages
{
    /// <summary>Members every PWMS request carries.</summary>
    public class PWMSRequestBase
    {
        /// <summary>
        /// Kept as text as sent; no date format is enforced here.
        /// </summary>
        public string DateTimeLocalTrxn { get; set; }
        public string SecureHash { get; set; }
    }

    /// <summary>Members every PWMS response carries.</summary>
    public class PWMSResponseBase
    {
        public string MWActionCode { get; set; }
        public string MWMessage { get; set; }
    }

    public class ValidatePasswordReq : PWMSRequestBase
    {
        public decimal MerchantId { get; set; }
        /// <summary>RC5-encrypted password.</summary>
        public string Password { get; set; }
    }

    public class ValidatePasswordRes : PWMSResponseBase
    {
        public SuccessEnum Success { get; set; }
    }

    public class UnregisterWalletMerchantReq : PWMSRequestBase
    {
        public decimal MerchantId { get; set; }
        public decimal TerminalId { get; set; }
    }

    public class UnregisterWalletMerchantRes : PWMSResponseBase
    {
    }

    public class PushNotificationReq : PWMSRequestBase
    {
        public decimal MerchantId { get; set; }
        public int PWMSTxnId { get; set; }
        public byte NotificationType { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string FormatAmount { get; set; }
        public string FormatAmount_Ar { get; set; }
        public string ISOQR { get; set; }
    }

    public class PushNotificationRes : PWMSResponseBase
    {
    }

    public class CheckMerchantLimitReq : PWMSRequestBase
    {
        public decimal MerchantId { get; set; }
        public decimal? TerminalId { get; set; }
        public string ServiceCode { get; set; }
        public string RefNumber { get; set; }
        public decimal AmountTrxn { get; set; }
        public decimal FeeAmount { get; set; }
        public decimal TipAmount { get; set; }
        public int MerchantLimitType { get; set; }
        public int MethodId { get; set; }
        public bool SameAmount { get; set; }
    }

    public class CheckMerchantLimitRes : PWMSResponseBase
    {
        public SuccessEnum Success { get; set; }
        public bool? IsSVAAcc { get; set; }
        public bool IsCheckBalanceBACC { get; set; }
        public bool? IsValidTransaction { get; set; }
        public bool? IsValidMerchantBalanceLimit { get; set; }
        public bool? IsValidTransactionLimit { get; set; }
        public bool? IsOrderValid { get; set; }
        public int? TransactionLimitStatus { get; set; }
        public string MessageToBeLogged { get; set; }
    }

    public class WalletTrxnReq : PWMSRequestBase
    {
        /// <summary>
        /// Names match the CardAcceptorIDcode and CardAcceptorTerminalID constants of
        /// MwServerConstants, and the types match the decimal Merchant.MerchantId and
        /// Terminal.TerminalId.
        /// </summary>
        public decimal CardAcceptorIDcode { get; set; }
        public decimal CardAcceptorTerminalID { get; set; }
        public decimal SenderIDcode { get; set; }
        public decimal SenderTerminalID { get; set; }
        public string ServiceCode { get; set; }
        public string ReferenceNumber { get; set; }
        /// <summary>Amounts in piasters.</summary>
        public int AmountTrxn { get; set; }
        /// <summary>
        /// These amounts are int piasters, so the largest, 2147483647, is 21474836.47 pounds.
        /// </summary>
        public int FeeAmount { get; set; }
        public int TipAmount { get; set; }
        /// <summary>
        /// Same name as MwServerConstants.TransactionId.
        /// </summary>
        public int PWMSTxnId { get; set; }
        public string OrderId { get; set; }
        public string AdditionalDataField { get; set; }
        public bool IsLogForBusinessExp { get; set; }
        public string OriginalTahweelTransactionId { get; set; }
        public string TahweelSchemeName { get; set; }
        public string PayerAccount { get; set; }
        public string SenderMobileNumber { get; set; }
        public string SenderName { get; set; }
        public string ReceiverMobileNumber { get; set; }
        public string ReceiverName { get; set; }
        public string CashTxnTerminalId { get; set; }
        /// <summary>
        /// Match the RefundSource, RefundReason and RefundUserCreatorId of
        /// RefundTransactionDetails.
        /// </summary>
        public int? RefundSource { get; set; }
        public string RefundReason { get; set; }
        public string RefundUserCreatorId { get; set; }
    }

    public class WalletTrxnRes : PWMSResponseBase
    {
        public long ReferenceNumber { get; set; }
        public bool EnableMultiRefundPerBank { get; set; }
        /// <summary>
        /// Without the converter Newtonsoft.Json would write the builder as an object of its
        /// properties; with it, the builder is written as its text.
        /// </summary>
        [JsonConverter(typeof(StringBuilderConverter))]
        public StringBuilder MessageToBeLogged { get; set; }
    }

    /// <summary>Writes a StringBuilder as its text, and reads it back.</summary>
    public class StringBuilderConverter : JsonConverter<StringBuilder>
    {
        /// <summary>
        /// A null builder is written as JSON null, not as an empty string, because ToString is
        /// skipped and WriteValue gets null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, StringBuilder value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.ToString());
        }

        public override StringBuilder ReadJson(JsonReader reader, Type objectType, StringBuilder existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // JSON null gives a null builder; any other token is cast to string, so the value must
            // be a JSON string, e.g. "abc" becomes a builder holding abc.
            return reader.Value == null ? null : new StringBuilder((string)reader.Value);
        }
    }
}
