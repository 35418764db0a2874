/*
 * Gives each operation (a cube) a fixed run order and the logging that follows it.
 * ExecuteOperation creates a new response, then calls ValidateRequest, BeforeExecute and Execute
 * in that order with the same request and response. Subclasses supply the validation, the work and
 * FillCommunicationLogObj, which seeds the log row. The request and response texts are instance
 * properties a subclass fills during a call, and SaveCommunicationLogsAndExceptionLogs copies
 * them, with any collected exception details, into the log tables. Helpers give notification texts
 * by language, the bank's local time and a bank e-mail written to a pickup folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using Common.Constants;
using Common.DbPropertyLayer;
using Framework.Manager;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;

namespace Framework.Core
{
    /// <summary>A cube: one operation that PWMS calls with a request and reads a response from.</summary>
    public abstract class CubeOperationBase<T, R> where T : new() where R : new()
    {
        public string InternalRequest { get; set; }
        public string InternalResponse { get; set; }
        public string ExternalRequest { get; set; }
        public string ExternalResponse { get; set; }
        public string AdditionalExternalRequest { get; set; }
        public string AdditionalExternalResponse { get; set; }
        /// <summary>
        /// Items collect across calls on this instance and are never cleared here, so each save
        /// writes every item again.
        /// </summary>
        public List<ExceptionDetails> ListExceptionDetails { get; } = new List<ExceptionDetails>();
        public CUBELang RequestLanguage { get; set; } = CUBELang.En;
        public bool AllowAnonymous { get; set; }

        /// <summary>
        /// There is no try/catch: an exception from any step reaches the caller, the response built
        /// so far is not returned, and nothing is logged here.
        /// </summary>
        public R ExecuteOperation(T request)
        {
            R response = new R();
            // Runs first so that BeforeExecute and Execute can rely on what it checks.
            ValidateRequest(request);
            BeforeExecute(request, response);
            Execute(request, response);
            return response;
        }

        protected abstract void ValidateRequest(T requestParameter);

        protected virtual void BeforeExecute(T requestParameter, R responseParameter)
        {
        }

        protected abstract void Execute(T requestParameter, R responseParameter);

        public abstract CommunicationLog FillCommunicationLogObj(T request);

        protected void FillInternalRequest(T request)
        {
            // ExecuteOperation does not call this, so a subclass that wants the request in the log
            // must call it itself.
            InternalRequest = JsonConvert.SerializeObject(request);
        }

        /// <summary>Saves the log with this operation's texts, and one exception row per ListExceptionDetails item.</summary>
        protected void SaveCommunicationLogsAndExceptionLogs(CommunicationLog log, out long communicationLogId, long? pwmsTxnId = null)
        {
            log.CreatedDate = DateTime.Now;
            // GetType gives the runtime subclass, so a FetchMerchantChannel call is logged as
            // "FetchMerchantChannel".
            log.OperationName = GetType().Name;
            // Overwrites any PWMSTxnId that FillCommunicationLogObj set, with null when the
            // argument is left out.
            log.PWMSTxnId = pwmsTxnId;
            log.RequestLanguage = (int)RequestLanguage;
            log.InternalRequest = InternalRequest;
            log.InternalResponse = InternalResponse;
            log.ExternalRequest = ExternalRequest;
            log.ExternalResponse = ExternalResponse;
            log.AdditionalExternalRequest = AdditionalExternalRequest;
            log.AdditionalExternalResponse = AdditionalExternalResponse;
            // The log row is saved first so that its id can link each exception row.
            communicationLogId = CommunicationLogDBHelper.SaveCommunicationLog(log);
            foreach (ExceptionDetails details in ListExceptionDetails)
            {
                CommunicationLogDBHelper.SaveExceptionLog(new ExceptionLog
                {
                    CommunicationLogId = communicationLogId, Date = DateTime.Now, ExceptionType = details.ExceptionType,
                    Message = details.Message, StackTrace = details.StackTrace
                });
            }
        }

        protected string GetNotificationMessage(NotificationMessagesEnum messageKey, CUBELang lang)
        {
            CultureInfo cInfo = GetCulture(lang);
            // Looks the text up by the enum's name, e.g. "CashOutAccepted", in ar-EG or en-US;
            // ResourceManager falls back to the neutral resources when that culture has none.
            object response = Common.Constants.Resources.NotificationMessages.ResourceManager.GetObject(Convert.ToString(messageKey), cInfo);
            if (response != null && !string.IsNullOrWhiteSpace(response.ToString()))
            {
                return response.ToString();
            }

            // A missing or blank text gives an empty string, never null.
            return string.Empty;
        }

        protected CultureInfo GetCulture(CUBELang lang)
        {
            // Only Ar, or its alias Arabic, selects ar-EG; En and any other value give en-US.
            return CultureInfo.GetCultureInfo(lang == CUBELang.Ar ? "ar-EG" : "en-US");
        }

        /// <summary>Now in the bank's time zone setting, else local now.</summary>
        protected DateTime GetDateTimeZone(long? bankId)
        {
            string timeZone = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.BankTimeZone, bankId);
            // The setting is a system time zone id; FindSystemTimeZoneById throws when this
            // machine does not know the id, and a blank setting falls back to the server's local
            // time.
            return string.IsNullOrWhiteSpace(timeZone) ? DateTime.Now : TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        }

        /// <summary>Mails the bank (its e-mail setting) into the SMTP pickup folder; nothing when the bank has no address.</summary>
        protected void SendTransactionBankNotification(Merchant merchant, Terminal terminal, string amount, string receiptNo, string notificationKind)
        {
            // merchant must be non-null; its BankId picks the bank's address.
            string bankEmail = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.BankEmail, merchant.BankId);
            if (string.IsNullOrWhiteSpace(bankEmail))
            {
                return;
            }
            // The folder is read without a bank id; CreateDirectory does nothing when the folder
            // already exists.
            string folder = Path.GetFullPath(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SmtpPickupFolder));
            Directory.CreateDirectory(folder);
            // With SpecifiedPickupDirectory the client writes the message as a file into the
            // folder instead of connecting to a mail server.
            using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder };
            // For kind "Sale" and receipt 12345 the subject is "Sale 12345"; the body lists the
            // merchant and terminal names and numbers, and the amount text as passed.
            client.Send(SOLRANEXConstants.MailFrom, bankEmail, string.Format("{0} {1}", notificationKind, receiptNo),
                string.Format("{0}: merchant {1} ({2}), terminal {3} ({4}), amount {5}, receipt {6}", notificationKind, merchant.MerchantName,
                    merchant.MerchantId, terminal.Name, terminal.TerminalId, amount, receiptNo));
        }
    }

    public class ExceptionDetails
    {
        public ExceptionDetails(Exception ex)
        {
            // Captured at construction; StackTrace is null for an exception that was never thrown.
            ExceptionType = ex.GetType().FullName;
            Message = ex.Message;
            StackTrace = ex.StackTrace;
        }

        public string ExceptionType { get; }
        public string Message { get; }
        public string StackTrace { get; }
    }
}
