/*
 * Holds the fixed strings and numbers the program shares: error texts (some with string.Format
 * placeholders), request field names, configuration parameter names, message type and processing
 * codes, currency texts and the operation names of external services. Only the two secret key
 * properties do any work. Each of their getters asks SysConfigurationManager for a value on every
 * access, using a name from ConfParameterConstants.
 */
using Framework.Manager;

namespace Common.Constants
{
    public static class MwServerConstants
    {
        public const string InvalidRequest = "Invalid request";
        /// <summary>
        /// ErrorTicketFormat, RequestFieldsRequiredError and InvalidOrder each need one argument
        /// for {0}; string.Format given no argument throws a FormatException.
        /// </summary>
        public const string ErrorTicketFormat = "Error ticket {0}";
        public const string RequestFieldsRequiredError = "Required fields are missing or invalid: {0}";
        public const string SecureHashError = "Secure hash could not be generated";
        public const string MerchantNotExistsError = "Merchant does not exist";
        public const string MerchantNotWallet = "Merchant has no wallet account";
        public const string InvalidMerchantId = "Invalid merchant id";
        public const string InvalidMerchantBank = "Merchant has no bank";
        public const string TerminalNotExistsError = "Terminal does not exist";
        public const string TerminalNotMerchant = "Terminal does not belong to the merchant";
        public const string TransactionError = "Transaction is not allowed";
        public const string InvalidOrder = "Order is not payable, its status is {0}";
        /// <summary>
        /// These strings equal property names of the request classes, so TransactionId holds
        /// "PWMSTxnId", not "TransactionId"; renaming a property without its constant makes the two
        /// differ.
        /// </summary>
        public const string MerchantId = "MerchantId";
        public const string MID = "MID";
        public const string TerminalId = "TerminalId";
        public const string TransactionId = "PWMSTxnId";
        public const string SecureHash = "SecureHash";
        public const string ServiceCode = "ServiceCode";
        public const string AmountTrxn = "AmountTrxn";
        public const string CardAcceptorIDcode = "CardAcceptorIDcode";
        public const string CardAcceptorTerminalID = "CardAcceptorTerminalID";
        public const string DateTimeLocalTrxn = "DateTimeLocalTrxn";

        /// <summary>
        /// Computed on each read rather than stored, and read with no bank id, unlike BankTimeZone
        /// and BankEmail, which CubeOperationBase reads with the merchant's bank id.
        /// </summary>
        public static string PWMSSecretKey => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PWMSSecretKey);
        public static string TerminalSecretKey => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TerminalSecretKey);
    }

    public static class ConfParameterConstants
    {
        /// <summary>
        /// Parameter names passed to SysConfigurationManager.GetConfParameterValue; the two secret
        /// keys and SmtpPickupFolder are read without a bank id in the shown code.
        /// </summary>
        public const string SecureHashEnabled = "SecureHashEnabled";
        public const string CheckBalanceForBACC = "CheckBalanceForBACC";
        public const string IsUseSignalR = "IsUseSignalR";
        public const string IsValidityEnabled = "IsValidityEnabled";
        public const string TransactionValidityMinutes = "TransactionValidityMinutes";
        public const string EnableMultiRefund = "EnableMultiRefund";
        public const string PWMSSecretKey = "PWMSSecretKey";
        public const string TerminalSecretKey = "TerminalSecretKey";
        public const string RC5Key = "RC5Key";
        public const string RC4Key = "RC4Key";
        public const string InvoiceCloudURL = "InvoiceCloudURL";
        public const string PayInterfaceURL = "PayInterfaceURL";
        public const string PushNotificationURL = "PushNotificationURL";
        public const string PushNotificationKey = "PushNotificationKey";
        public const string BankTimeZone = "BankTimeZone";
        public const string BankEmail = "BankEmail";
        /// <summary>
        /// Passed through Path.GetFullPath, so a relative value resolves against the process's
        /// current directory.
        /// </summary>
        public const string SmtpPickupFolder = "SmtpPickupFolder";
    }

    public static class MessageTypeConstants
    {
        public const int MT200 = 200;
        public const int MT220 = 220;
        public const int MT600 = 600;
        public const int MT700 = 700;
    }

    /// <summary>Processing codes of the sender legs; a service code's own processing code is its number.</summary>
    public static class ProcessingCodeConstants
    {
        /// <summary>
        /// Each value is the digit in the name times ten: PC3 is 30, PC5 is 50, PC8 is 80.
        /// </summary>
        public const int PC3 = 30;
        public const int PC5 = 50;
        public const int PC8 = 80;
    }

    public static class SOLRANEXConstants
    {
        /// <summary>
        /// The ISO 4217 numeric code of the Egyptian pound, kept as text rather than a number.
        /// </summary>
        public const string EGPCurrencyCode = "818";
        /// <summary>
        /// Sender address of the bank e-mails that SendTransactionBankNotification writes to the
        /// pickup folder.
        /// </summary>
        public const string MailFrom = "pwms@solranex.local";
    }

    public static class PWMSCommunicatorConstants
    {
        public const string Currency = "EGP";
        public const string CurrencyAr = "ج.م";
    }

    public static class MiGSConstants
    {
        public const string SuccessActionCode = "00";
    }

    public static class PipeLineActionsConstants
    {
        /// <summary>
        /// Takes three arguments, {0} to {2}, in that order.
        /// </summary>
        public const string AuditActionMessage = "{0} {1} performed {2}";
    }

    public static class BankNotificationManagementConstants
    {
        public const string Sale = "Sale";
    }

    public static class InvoiceCloudCommunicatorServices
    {
        public const string OrderDetailsInq = "OrderDetailsInq";
        public const string OrderDetails = "OrderDetails";
        public const string CancelPaymentOrder = "CancelPaymentOrder";
        public const string ConfirmPaymentOrder = "ConfirmPaymentOrder";
    }

    public static class PayInterfaceCommunicatorServices
    {
        public const string CheckStatus = "CheckStatus";
    }
}
