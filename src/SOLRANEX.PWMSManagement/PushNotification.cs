/*
 * Records an incoming payment notification for a merchant and pushes it to one of the merchant's
 * users. ValidateRequest checks the required fields. BeforeExecute then checks the optional secure
 * hash and loads the merchant and its channel into instance fields, which Execute reads, so the
 * three methods must run in that order and an instance must not be shared between concurrent
 * requests. Execute skips work when a notification already exists for the PWMSTxnId, saves a new
 * two-language UserNotification under a process-wide mutex, and sends a push in the user's
 * language. Validation failures and runtime errors both end in one catch block that sets the
 * system-error action code and logs the exception under a ticket id.
 */
using Common.Constants;
using Common.Definitions;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Common.Message.PWMSMessages;
using Framework.Core;
using Framework.Manager;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;
using System;
using System.Linq;
using System.Threading;

namespace SOLRANEX.PWMSManagement
{
    /// <summary>
    /// Closes the generic operation over the base request and response types so callers need no
    /// type arguments.
    /// </summary>
    public class PushNotification : PushNotification<PushNotificationReq, PushNotificationRes>
    {
    }

    public class PushNotification<T, R> : CubeOperationBase<T, R> where T : PushNotificationReq, new() where R : PushNotificationRes, new()
    {
        /// <summary>
        /// Id of the communication log row returned by SaveCommunicationLogsAndExceptionLogs; the
        /// catch path attaches the encrypted response only when it is above zero.
        /// </summary>
        long currCommunicationLog = 0;
        /// <summary>
        /// Starts false and only ValidateRequiredFields can set it true; each later check in
        /// BeforeExecute runs only while it is still true, so the first failure sticks.
        /// </summary>
        bool isRequestValid = false;
        /// <summary>
        /// Exception from the first failing check, passed as the inner exception when Execute
        /// rejects the request.
        /// </summary>
        Exception validationEx = null;
        /// <summary>
        /// Stays null until ValidateMerchant finds the merchant, which is why the log builder uses
        /// null-conditional access.
        /// </summary>
        Merchant merchant = null;
        long trxnId = 0;
        /// <summary>
        /// ValidateMerchant accepts a channel only when WalletAccountId has a value, so Execute can
        /// read .Value without a check.
        /// </summary>
        FetchMerchantChannelRes merchantChannel = null;

        /// <summary>
        /// Static and unnamed, so it serializes SaveNotification across all instances in this
        /// process only; a Mutex must be released by the thread that acquired it, which the
        /// try/finally around the save ensures.
        /// </summary>
        private static Mutex mut = new Mutex();
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            CommunicationLog objCommunicationLog = new CommunicationLog
            {
                RequestDateTime = request.DateTimeLocalTrxn,
                MerchantRefId = merchant?.MerchantRefId,
                TransactionLogId = trxnId
            };
            return objCommunicationLog;
        }
        protected override void ValidateRequest(T requestParameter)
        {
            isRequestValid = ValidateRequiredFields(requestParameter);
        }
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            if (isRequestValid)
            {
                FillInternalRequest(requestParameter);

                // Hash checking is switched by configuration; when it is off, the merchant check
                // follows directly.
                if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                {
                    isRequestValid = ValidateRequestSecureHash(requestParameter);
                }
                if (isRequestValid)
                {
                    isRequestValid = ValidateMerchant(requestParameter);
                }
            }
        }
        protected override void Execute(T requestParameter, R responseParameter)
        {
            try
            {
                // Failed validation is raised as an exception here so it takes the same catch
                // path, error code and logging as runtime failures.
                if (!isRequestValid)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest, validationEx);
                }
                // A repeat call for a PWMSTxnId that already has a notification returns Success
                // without saving, pushing or writing a communication log.
                UserNotification userNotification = UserNotificationDBHelper.GetUserNotification(pwmsTxnId: requestParameter.PWMSTxnId);
                if (userNotification != null)
                {
                    responseParameter.MWMessage = "Success";
                    return;
                }
                WalletAccount account = WalletAccountDBHelper.GetWalletAccountById(merchantChannel.WalletAccountId.Value);
                UserNotification notify = new UserNotification();
                notify.Date = DateTime.Now;
                notify.TransId = null;
                // Only the ReceivedPayment type fills the texts, with FromName as {0} and the
                // amount formatted for each language as {1}; for any other type Message and
                // MessageAr stay null.
                if (requestParameter.NotificationType == (byte)NotificationEnum.ReceivedPayment)
                {
                    notify.Message = string.Format(GetNotificationMessage(NotificationMessagesEnum.R2PMessage, CUBELang.English), requestParameter.FromName, requestParameter.FormatAmount);
                    notify.MessageAr = string.Format(GetNotificationMessage(NotificationMessagesEnum.R2PMessage, CUBELang.Arabic), requestParameter.FromName, requestParameter.FormatAmount_Ar);
                }
                notify.To = requestParameter.To;
                notify.ToName = requestParameter.ToName;
                notify.From = requestParameter.From;
                notify.FromName = requestParameter.FromName;
                notify.PWMSTransId = requestParameter.PWMSTxnId;
                notify.ISOQR = requestParameter.ISOQR;
                if(merchant!=null) notify.MerchantRefId = merchant.MerchantRefId;
                long notificationId;
                mut.WaitOne();
                try
                {
                    notificationId = UserNotificationDBHelper.SaveNotification(notify);
                }
                finally
                {
                    mut.ReleaseMutex();
                }
                // A SaveNotification result of -30 is treated as success and ends the call before
                // any push is sent or log is written.
                if (notificationId == -30)
                {
                    responseParameter.MWMessage = "Success";
                    return;
                }

                // Takes the first merchant profile that has an FBToken; when none has one, no push
                // is sent but the call still succeeds.
                var user = UserProfileDBHelper.GetMerchantUserProfiles(merchant.MerchantRefId).FirstOrDefault(x => x.FBToken != null);
                if (user != null)
                {
                    var fbToken = user.FBToken;
                    var templateId = (int)FirebaseTemplateIds.Transaction;
                    // A null Lang or the English enum name selects the English text; any other
                    // value, for example "Arabic" or "French", selects MessageAr.
                    var message = (user.Lang != null && user.Lang != CUBELang.English.ToString()) ? notify.MessageAr : notify.Message;
                    var lang = (user.Lang != null && user.Lang != CUBELang.English.ToString()) ? CUBELang.Arabic : CUBELang.English;
                    PushNotificationManager.NotifyAsync(fbToken, templateId, message, notificationId, lang, requestParameter.PWMSTxnId.ToString(), null, "R2P");
                }

                responseParameter.MWMessage = "Success";
                InternalResponse = JsonConvert.SerializeObject(responseParameter);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
            }
            catch (Exception ex)
            {
                string exMessage = string.Empty;
                // The catch path sets the system-error action code and InvalidRequest as the
                // fallback message, saves the communication log, then logs the exception against
                // that log id.
                responseParameter.MWActionCode = Convert.ToString((byte)ActionCodeEnum.systemError);
                exMessage = MwServerConstants.InvalidRequest;
                InternalResponse = JsonConvert.SerializeObject(responseParameter);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                long errorTicketId = LogManager.LogException(ex, currCommunicationLog);
                // Only when a ticket id comes back does MWMessage change: ticket 42 gives the
                // ErrorTicketFormat text for 42, then ":", then the InvalidRequest text; otherwise
                // MWMessage is left as it was.
                if (errorTicketId > 0)
                {
                    exMessage = string.Format(MwServerConstants.ErrorTicketFormat, errorTicketId) + ":" + exMessage;
                    responseParameter.MWMessage = exMessage;
                    if (currCommunicationLog > 0)
                    {
                        // The final response, including the ticket message, is RC5-encrypted
                        // before it is added to the saved log entry.
                        String message = RC5DataEncryption.EncryptData(JsonConvert.SerializeObject(responseParameter));
                        LogManager.LogCommunicationMessageAsync(null, message, cLogId: currCommunicationLog);
                    }
                }
            }
        }

        /// <summary>
        /// Collects every missing field before throwing, so the message names all of them:
        /// MerchantId 0 and PWMSTxnId -1 give ",A,B", trimmed to "A,B". Unlike the other checks it
        /// logs through LogManager instead of ListExceptionDetails.
        /// </summary>
        bool ValidateRequiredFields(T request)
        {
            try
            {
                string strRequiredFields = string.Empty;
                //Card acceptor details
                if (request.MerchantId <= 0)
                {
                    strRequiredFields += "," + MwServerConstants.MerchantId;
                }
                if (request.PWMSTxnId <= 0)
                {
                    strRequiredFields += "," + MwServerConstants.TransactionId;
                }
                if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                {
                    if (string.IsNullOrWhiteSpace(request.SecureHash))
                    {
                        strRequiredFields += "," + MwServerConstants.SecureHash;
                    }
                }
                if (!string.IsNullOrWhiteSpace(strRequiredFields))
                {
                    strRequiredFields = strRequiredFields.Trim(',');
                    throw new SOLRANEXSystemException(string.Format(MwServerConstants.RequestFieldsRequiredError, strRequiredFields));
                }

                return true;
            }
            catch (Exception ex)
            {
                validationEx = ex;
                LogManager.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the signed string from the request fields and compares the result with
        /// SecureHash by exact, case-sensitive string equality; a mismatch or a hashing error makes
        /// the request invalid. The keys and fields must match what the sender signs, or every
        /// request fails.
        /// </summary>
        bool ValidateRequestSecureHash(T request)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, string> inputParams = new System.Collections.Generic.Dictionary<string, string>();
                // Formatted with the "0" pattern so the signed text holds digits only, with no
                // group separators.
                inputParams.Add(MwServerConstants.CardAcceptorIDcode, request.MerchantId.ToString("0"));
                inputParams.Add(MwServerConstants.DateTimeLocalTrxn, request.DateTimeLocalTrxn);
                inputParams.Add(MwServerConstants.TransactionId, request.PWMSTxnId.ToString());
                inputParams.Add(nameof(request.NotificationType), request.NotificationType.ToString());
                inputParams.Add(nameof(request.From), request.From);
                inputParams.Add(nameof(request.FromName), request.FromName);
                inputParams.Add(nameof(request.To), request.To);
                inputParams.Add(nameof(request.ToName), request.ToName);
                inputParams.Add(nameof(request.FormatAmount), request.FormatAmount);
                inputParams.Add(nameof(request.FormatAmount_Ar), request.FormatAmount_Ar);
                inputParams.Add(nameof(request.ISOQR), request.ISOQR);
                string strUniqueData = ComposeData(inputParams);

                string generatedSecureHash = string.Empty;
                try
                {
                    // Hashing errors are logged in full but rethrown as a generic SecureHashError.
                    generatedSecureHash = SecureHash.GenerateSecureHash(strUniqueData, MwServerConstants.PWMSSecretKey);
                }
                catch (Exception ex)
                {
                    LogManager.LogException(ex);
                    throw new SOLRANEXSystemException(MwServerConstants.SecureHashError);
                }
                if (request.SecureHash != generatedSecureHash)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
                }
                return true;
            }
            catch (Exception ex)
            {
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
            }
            return false;
        }

        /// <summary>
        /// Sorts the pairs by key using the default string comparer and joins them as key=value
        /// separated by '&amp;', leaving out null, empty or whitespace values. Example: {To="5",
        /// From="", Amount="10"} gives "Amount=10&amp;To=5". A null dictionary gives an empty
        /// string.
        /// </summary>
        string ComposeData(System.Collections.Generic.Dictionary<string, string> requestParameters)
        {
            if (requestParameters == null)
                return string.Empty;

            string strData = string.Empty;
            //sort Alphabetical based on Requestparameter name
            requestParameters = requestParameters.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in requestParameters)
            {
                if (pair.Value != null && !string.IsNullOrWhiteSpace(pair.Value))
                {
                    strData += string.Format("{0}={1}&", pair.Key, pair.Value);
                }
            }
            return strData.Trim('&');
        }

        /// <summary>
        /// Loads the merchant by MerchantId, then its channel through the FetchMerchantChannel
        /// operation, and stores both for Execute; a missing merchant or a channel without a wallet
        /// account makes the request invalid.
        /// </summary>
        bool ValidateMerchant(T request)
        {
            try
            {
                decimal merchantId = request.MerchantId;
                merchant = MerchantDBHelper.GetMerchantByMerchantId(merchantId);
                if (merchant == null)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotExistsError);
                }
                FetchMerchantChannel fetchMerchantChannelOperation = new FetchMerchantChannel();
                merchantChannel = fetchMerchantChannelOperation.ExecuteOperation(new FetchMerchantChannelReq
                {
                    Merchant = merchant
                });
                if (!merchantChannel.WalletAccountId.HasValue)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotWallet);
                }
                return true;
            }
            catch (Exception ex)
            {
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
            }
            return false;
        }
    }
}
