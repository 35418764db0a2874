/*
 * Checks whether a merchant may take a payment of a given amount and answers with validity flags
 * rather than failing on a limit breach. The request passes through three overridden steps on one
 * instance. ValidateRequest checks the required fields, BeforeExecute optionally checks a secure
 * hash, and Execute does the work; they share isRequestValid, validationEx, merchant and the
 * messageToBeLogged trace. Execute resolves the merchant, terminal and transaction type,
 * optionally checks a QR order with the invoice service, then runs a shadow-balance check. On the
 * last allowed payment of an order it marks the order paid, and it saves a communication log on
 * success and on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.DbPropertyLayer;
using Common.Message.PWMSMessages;
using Common.Message.BalanceManagement;
using Framework.Core;
using PayLinkManagement = SOLRANEX.PayLinkManagement;
using Common.Message.Framework.core;
using Framework.Definitions;
using Framework.Manager;
using Common.Constants;
using Common.Exceptions;
using SOLRANEX.Utilities;
using SOLRANEX.Security;
using Newtonsoft.Json;
using Common.Message.IntegrationMessages.Invoice;
using SOLRANEX.HostsCommunicatorEngine;
using SOLRANEX.DBHelper;

namespace SOLRANEX.PWMSManagement
{
    /// <summary>
    /// Merchant Application can check merchant limits using this cube
    /// </summary>
    /// <typeparam name="T">CheckMerchantLimitReq</typeparam>
    /// <typeparam name="R">CheckMerchantLimitRes</typeparam>
    public class CheckMerchantLimit<T, R> : CubeOperationBase<T, R>
        where T : CheckMerchantLimitReq, new()
        where R : CheckMerchantLimitRes, new()
    {
        #region "Members"
        /// <summary>
        /// Id of the communication log saved in Execute. It is only assigned by
        /// SaveCommunicationLogsAndExceptionLogs, so it is still 0 when BeforeExecute passes it to
        /// ValidateRequestSecureHash.
        /// </summary>
        private long currCommunicationLog = 0;
        /// <summary>
        /// Set by ValidateRequest and possibly cleared by BeforeExecute. Execute throws
        /// InvalidRequest when it is false, so the steps must run in that order on the same
        /// instance.
        /// </summary>
        private bool isRequestValid;
        /// <summary>
        /// Holds the exception caught by either validation helper. Execute wraps it as the inner
        /// exception of its InvalidRequest error.
        /// </summary>
        private Exception validationEx = null;
        /// <summary>
        /// Null until Execute fetches it. Execute may later replace it with the merchant that owns
        /// the terminal.
        /// </summary>
        private Merchant merchant = null;
        /// <summary>
        /// Timestamped trace of each step. It is copied into the response's MessageToBeLogged, so
        /// lines appended after that copy do not reach the response.
        /// </summary>
        StringBuilder messageToBeLogged = new StringBuilder();
        #endregion "Members"
        #region "Operation Methods"
        /// <summary>
        /// Builds the log record from the request time and the current merchant. The merchant
        /// reference stays null when Execute failed before or while resolving the merchant.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            CommunicationLog log = new CommunicationLog();
            log.MerchantRefId = merchant == null ? (int?)null : merchant.MerchantRefId;
            log.RequestDateTime = request.DateTimeLocalTrxn;
            return log;
        }

        /// <summary>
        /// Method to validate all request parameter fields
        /// </summary>
        /// <param name="requestParameter">Request Object</param>
        protected override void ValidateRequest(T requestParameter)
        {
            // Validation never throws here; failures only set isRequestValid to false and are
            // recorded in validationEx.
            messageToBeLogged.AppendLine(string.Format("Cube: Before ValidateRequiredFields {0} ", DateTime.Now));
            isRequestValid = ValidateRequiredFields(requestParameter);
            messageToBeLogged.AppendLine(string.Format("Cube: After ValidateRequiredFields and isRequestValid = {0} at {1} ", isRequestValid, DateTime.Now));
        }
        /// <summary>
        /// Only runs the hash check when field validation passed, so a request missing its hash is
        /// not hashed. Any exception here is added to ListExceptionDetails and marks the request
        /// invalid instead of escaping.
        /// </summary>
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            try
            {
                if (isRequestValid)
                {
                    messageToBeLogged.AppendLine(string.Format("Cube: Before FillInternalRequest {0} ", DateTime.Now));
                    FillInternalRequest(requestParameter);
                    messageToBeLogged.AppendLine(string.Format("Cube: After FillInternalRequest {0} ", DateTime.Now));
                    if (Framework.Manager.SysConfigurationManager.GetConfParamBool(Common.Constants.ConfParameterConstants.SecureHashEnabled))
                    {
                        // A failed hash overwrites the earlier true, which makes Execute reject
                        // the request.
                        isRequestValid = ValidateRequestSecureHash(requestParameter, currCommunicationLog);
                    }
                }
            }
            catch (Exception ex)
            {
                this.ListExceptionDetails.Add(new ExceptionDetails(ex));
                isRequestValid = false;
            }
        }
        /// <summary>
        /// Method to execute the Request and Send response
        /// </summary>
        /// <param name="requestParameter">Request Parameter Object</param>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            try
            {
                // Every rejection is thrown so that the single catch below builds the failure
                // response and the logs.
                if (!isRequestValid)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest, validationEx);
                }

                messageToBeLogged.AppendLine(string.Format("Cube: Before Fetching Merchant at Cube {0} ", DateTime.Now));
                // The id is floored before lookup, so a value such as 123.7 is looked up as 123.
                merchant = MerchantDBHelper.GetMerchantByMerchantId(Math.Floor(requestParameter.MerchantId), false);
                messageToBeLogged.AppendLine(string.Format("Cube: After Fetching Merchant at Cube {0} ", DateTime.Now));

                if (merchant == null)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidMerchantId);
                }
                responseParameter.IsSVAAcc = merchant.IsSVAAccount;
                responseParameter.IsCheckBalanceBACC = Framework.Manager.SysConfigurationManager.GetConfParamBool(Common.Constants.ConfParameterConstants.CheckBalanceForBACC);
                // Finds the cached transaction type whose processing code is derived from the
                // request's service code and whose message type is MT700. Its TransactionTypeId
                // drives the presentment and shadow-balance branches below.
                TransactionTypes objTransactionTypes = Framework.Manager.CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.ProcessingCode == TransactionTypeUtility.GetProcessingCode(requestParameter.ServiceCode).ToString() &&
                                                                                                                           x.MessageTypeID == Common.Constants.MessageTypeConstants.MT700.ToString());
                FetchMerchantChannel objFetchMerchantChannel = new FetchMerchantChannel();
                messageToBeLogged.AppendLine(string.Format("Cube: Before fetching merchantChannel {0} ", DateTime.Now));
                FetchMerchantChannelRes objFetchMerchantChannelRes = objFetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq() { Merchant = merchant });
                messageToBeLogged.AppendLine(string.Format("Cube: After fetching merchantChannel {0} ", DateTime.Now));
                // A Payment or QR presentment payment with no reference number is refused when the
                // merchant's channel is a presentment channel. The validity flags are set to false
                // before throwing.
                if ((objTransactionTypes.TransactionTypeId == (int)TransactionTypeLookup.QRPaymentPresentment || objTransactionTypes.TransactionTypeId == (int)TransactionTypeLookup.Payment) && string.IsNullOrEmpty(requestParameter.RefNumber) && objFetchMerchantChannelRes.IsPresentment)
                {
                    responseParameter.IsValidMerchantBalanceLimit = false;
                    responseParameter.IsValidTransaction = false;
                    throw new SOLRANEXSystemException(MwServerConstants.TransactionError);
                }

                messageToBeLogged.AppendLine(string.Format("Cube: Before fetching terminal {0} ", DateTime.Now));
                // A missing terminal id is looked up as 0.
                Terminal terminal = TerminalDBHelper.GetTerminalByTerminalId(requestParameter.TerminalId.GetValueOrDefault());
                messageToBeLogged.AppendLine(string.Format("Cube: After fetching terminal {0} ", DateTime.Now));

                if (terminal != null)
                {
                    messageToBeLogged.AppendLine(string.Format("Cube: Before fetching terminalMerchant {0} ", DateTime.Now));
                    TerminalMerchant terminalMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId, merchant.MerchantRefId);
                    messageToBeLogged.AppendLine(string.Format("Cube: After fetching terminalMerchant {0} ", DateTime.Now));

                    // When the terminal is linked to a different merchant reference, the rest of
                    // the method works on that merchant instead of the one named in the request.
                    if (terminalMerchant != null && merchant.MerchantRefId != terminalMerchant.MerchantRefId)
                    {
                        merchant = MerchantDBHelper.GetMerchant(terminalMerchant.MerchantRefId, false);
                    }
                }

                // The amount checked against limits is the sum of all three parts, e.g. 100 + 2.50
                // fee + 5 tip = 107.50.
                decimal txnAmount = requestParameter.AmountTrxn + requestParameter.FeeAmount + requestParameter.TipAmount;
                OrderDetailsInqExternalRes orderDetailsInqExternalRes = null;

                // Limit and order checks only run for limit types 1 and 3. Other types skip
                // straight to a successful response with the validity flags left unset.
                if (requestParameter.MerchantLimitType == 3 ||
                    requestParameter.MerchantLimitType == 1
                    )
                {
                    if (!string.IsNullOrEmpty(requestParameter.RefNumber))
                    {
                        messageToBeLogged.AppendLine(string.Format("Cube: Before fetching qROrder {0} ", DateTime.Now));
                        // RefNumber must parse as a long. A non-numeric value throws and ends in
                        // the failure response.
                        QROrder qROrder = QROrderDBHelper.GetQROrder(long.Parse(requestParameter.RefNumber));
                        messageToBeLogged.AppendLine(string.Format("Cube: After fetching qROrder {0} ", DateTime.Now));
                        if (qROrder != null && !string.IsNullOrWhiteSpace(qROrder.OrderId))
                        {
                            long orderIdNum = 0;
                            // A numeric order id is sent as OrderId, e.g. "5012" becomes 5012;
                            // anything else, e.g. "PO-A1", is sent as POID.
                            bool isNumeric = long.TryParse(qROrder.OrderId, out orderIdNum);
                            OrderDetailsInqExternalReq orderDetailsInqExternalReq = new OrderDetailsInqExternalReq();
                            if (isNumeric) orderDetailsInqExternalReq.OrderId = orderIdNum;
                            else orderDetailsInqExternalReq.POID = qROrder.OrderId;
                            // The serialized inquiry is stored as the primary external request.
                            // The order-paid call further down relies on this slot already being
                            // taken.
                            this.ExternalRequest = Newtonsoft.Json.JsonConvert.SerializeObject(orderDetailsInqExternalReq);
                            messageToBeLogged.AppendLine(string.Format("Cube: Before Calling OrderDetailsInq Service {0} ", DateTime.Now));
                            orderDetailsInqExternalRes = InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(orderDetailsInqExternalReq, InvoiceCloudCommunicatorServices.OrderDetailsInq, RequestLanguage, false);
                            messageToBeLogged.AppendLine(string.Format("Cube: After Calling OrderDetailsInq Service {0} ", DateTime.Now));
                            this.ExternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(orderDetailsInqExternalRes);
                            if (orderDetailsInqExternalRes != null && orderDetailsInqExternalRes.Success)
                            {
                                // Only orders that are New or PartiallyPaid can still be paid. Any
                                // other status fails the order with its status name in the
                                // message.
                                if (orderDetailsInqExternalRes.OrderStatus != (int)OrderPaymentStatus.New && orderDetailsInqExternalRes.OrderStatus != (int)OrderPaymentStatus.PartiallyPaid)
                                {
                                    responseParameter.IsOrderValid = false;
                                    throw new SOLRANEXSystemException(string.Format(MwServerConstants.InvalidOrder, ((OrderPaymentStatus)orderDetailsInqExternalRes.OrderStatus).ToString()));
                                }
                            }
                        }
                    }

                    // Check that terminal exists on Merchant
                    messageToBeLogged.AppendLine(string.Format("Cube: Before fetching terminalMerchant {0} ", DateTime.Now));
                    // Looked up again with the possibly replaced merchant. Without a terminal, or
                    // without a link to this merchant, the check fails with TerminalNotMerchant.
                    TerminalMerchant terminalMerchant = terminal == null ? null : TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId, merchant.MerchantRefId);
                    messageToBeLogged.AppendLine(string.Format("Cube: After fetching terminalMerchant {0} ", DateTime.Now));
                    if (terminalMerchant == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.TerminalNotMerchant);
                    }
                    else if (merchant.MerchantRefId != terminalMerchant.MerchantRefId)
                    {
                        merchant = MerchantDBHelper.GetMerchant(terminalMerchant.MerchantRefId, false);
                        if (merchant == null)
                        {
                            throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotExistsError);
                        }
                    }

                    ValidateShadowBalance objValidateShadowBalance = new ValidateShadowBalance();
                    ValidateShadowBalanceRes objValidateShadowBalanceRes = new ValidateShadowBalanceRes();

                    // In case of Sale, Sale with Cash Back or TIP
                    // No need to validate the transaction limits in case of Refund, Sale Void or Refund Void
                    responseParameter.IsValidTransaction = true;
                    // A payment whose amount may differ from the stored one is valid only for a
                    // merchant that is not a presentment merchant. Other transaction types stay
                    // valid.
                    if (!requestParameter.SameAmount && (objTransactionTypes.TransactionTypeId == (int)TransactionTypeLookup.Payment || objTransactionTypes.TransactionTypeId == (int)TransactionTypeLookup.QRPaymentPresentment))
                    {
                        responseParameter.IsValidTransaction = !merchant.IsPresentment;
                    }

                    if (responseParameter.IsValidTransaction.GetValueOrDefault())
                    {
                        // The amount is converted with the decimal fraction of the configured
                        // currency and passed as a string to the shadow-balance check.
                        int currencyDecimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(Common.Constants.SOLRANEXConstants.EGPCurrencyCode));
                        // MethodId picks the balance check. FailOnNotFound also sets
                        // IsShadowUpdated, while CheckLimitOnNotFound passes two false flags. For
                        // any other MethodId, or when the transaction was ruled invalid above, the
                        // default result created earlier decides the outcome.
                        if (requestParameter.MethodId == (int)BalanceValidationMethodEnum.FailOnNotFound)
                        {
                            objValidateShadowBalanceRes = objValidateShadowBalance.ShadowBalanceFail(new ValidateShadowBalanceReq()
                            {
                                CurrentMerchant = merchant,
                                TxnAmount = AmountConverter.ConvertToPiaster(txnAmount, currencyDecimalFraction).ToString(),
                                TerminalId = requestParameter.TerminalId.ToString(),
                                TxnTypeId = objTransactionTypes.TransactionTypeId,
                                IsShadowUpdated = true,
                                CurrencyId = Convert.ToInt32(Common.Constants.SOLRANEXConstants.EGPCurrencyCode)
                            });
                        }
                        else if (requestParameter.MethodId == (int)BalanceValidationMethodEnum.CheckLimitOnNotFound)
                        {
                            messageToBeLogged.AppendLine(string.Format("Cube: Before validate ShadowBalanceCheckLimit {0} ", DateTime.Now));
                            objValidateShadowBalanceRes = objValidateShadowBalance.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq()
                            {
                                CurrentMerchant = merchant,
                                TxnAmount = AmountConverter.ConvertToPiaster(txnAmount, currencyDecimalFraction).ToString(),
                                TerminalId = requestParameter.TerminalId.ToString(),
                                TxnTypeId = objTransactionTypes.TransactionTypeId,
                                CurrencyId = Convert.ToInt32(Common.Constants.SOLRANEXConstants.EGPCurrencyCode)
                            }, false, false);
                            messageToBeLogged.AppendLine(string.Format("Cube: After validate ShadowBalanceCheckLimit {0} ", DateTime.Now));
                        }
                    }
                    // A passing check sets all four validity flags to true, including
                    // IsOrderValid.
                    if (objValidateShadowBalanceRes.Success)
                    {
                        responseParameter.IsValidTransaction = true;
                        responseParameter.IsValidMerchantBalanceLimit = true;
                        responseParameter.IsValidTransactionLimit = true;
                        responseParameter.IsOrderValid = true;
                        if (orderDetailsInqExternalRes != null)
                        {
                            // The payment count is incremented before comparing, so this payment
                            // counts. With a maximum of 3 and 2 earlier payments, 3 == 3 marks the
                            // order Paid.
                            if (orderDetailsInqExternalRes.MaxNumberOfPayment == ++orderDetailsInqExternalRes.NumberOfPayment)
                            {
                                CancelPaymentOrderExReq cancelPaymentOrderExReq = new CancelPaymentOrderExReq()
                                {
                                    OrderId = orderDetailsInqExternalRes.Id,
                                    Status = OrderPaymentStatus.Paid
                                };
                                string cancelPaymentOrderExReqString = JsonConvert.SerializeObject(cancelPaymentOrderExReq);
                                // When the order inquiry already holds ExternalRequest, the
                                // status-change request is stored in AdditionalExternalRequest.
                                if (string.IsNullOrWhiteSpace(this.ExternalRequest)) this.ExternalRequest = cancelPaymentOrderExReqString;
                                else this.AdditionalExternalRequest = cancelPaymentOrderExReqString;
                                messageToBeLogged.AppendLine(string.Format("Cube: Before calling ChangePaymentOrderStatus {0} ", DateTime.Now));
                                CancelPaymentOrderExRes cancelPaymentOrderExRes = InvoiceCloudCommunicator.Instance.SendRequest<CancelPaymentOrderExRes>(cancelPaymentOrderExReq, InvoiceCloudCommunicatorServices.CancelPaymentOrder, RequestLanguage, false);
                                messageToBeLogged.AppendLine(string.Format("Cube: After calling ChangePaymentOrderStatus {0} ", DateTime.Now));
                                string cancelPaymentOrderExResString = JsonConvert.SerializeObject(cancelPaymentOrderExRes);
                                // The response goes in ExternalResponse only when its request took
                                // the primary slot; otherwise it goes in the additional slot,
                                // keeping request and response paired.
                                if (string.IsNullOrWhiteSpace(this.ExternalResponse) && cancelPaymentOrderExReqString == this.ExternalRequest) this.ExternalResponse = cancelPaymentOrderExResString;
                                else this.AdditionalExternalResponse = cancelPaymentOrderExResString;
                                if (!cancelPaymentOrderExRes.Success)
                                {
                                    // A rejected status change fails the whole check, even though
                                    // the balance check passed.
                                    throw new SOLRANEXBusinessException(cancelPaymentOrderExRes.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A status of 0 means the merchant's balance limit failed. Any other value
                        // means the transaction limit failed, and that status is passed back to
                        // the caller.
                        if (objValidateShadowBalanceRes.TransactionLimitStatus == 0)
                        {
                            //Merchant's Limit Expired
                            responseParameter.IsValidMerchantBalanceLimit = false;
                        }
                        else
                        {
                            // Transaction's Limit Expired
                            responseParameter.IsValidTransactionLimit = false;
                            responseParameter.TransactionLimitStatus = objValidateShadowBalanceRes.TransactionLimitStatus;
                        }
                    }
                }
                // Success is Yes even when a limit failed; callers read the validity flags for the
                // outcome.
                responseParameter.Success = SuccessEnum.Yes;

                responseParameter.MessageToBeLogged = messageToBeLogged.ToString();
                this.InternalResponse = JsonConvert.SerializeObject(responseParameter);
                messageToBeLogged.AppendLine(string.Format("Cube: Before calling SaveCommunicationLogsAndExceptionLogs {0} ", DateTime.Now));
                // The communication log is saved only after InternalResponse is set, so the log
                // holds the final response.
                SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                messageToBeLogged.AppendLine(string.Format("Cube: Before calling SaveCommunicationLogsAndExceptionLogs {0} ", DateTime.Now));
            }
            catch (Exception ex)
            {
                // Every failure is answered with SystemMalfunction and the generic InvalidRequest
                // message, whatever the exception was.
                responseParameter.Success = SuccessEnum.Failure;
                string errMessage = string.Empty;
                responseParameter.MWActionCode = Convert.ToString((int)MWResponseEnum.SystemMalfunction);
                errMessage = MwServerConstants.InvalidRequest;
                responseParameter.MWMessage = errMessage;
                this.InternalResponse = JsonConvert.SerializeObject(responseParameter);
                // The communication log is saved first so that the exception can be logged against
                // its id.
                SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                long exceptionId = LogManager.LogException(ex, currCommunicationLog);

                if (exceptionId > 0)
                {
                    messageToBeLogged.AppendLine(string.Format("Cube: There are an exception happened while executing CheckMerchantLimit at SOLRANEX with ID : {0} at {1} ", exceptionId, DateTime.Now));
                    responseParameter.MessageToBeLogged = messageToBeLogged.ToString();
                    // The exception id is put in front of the message using ErrorTicketFormat, so
                    // the caller can quote it.
                    errMessage = string.Format(MwServerConstants.ErrorTicketFormat, exceptionId) + ":" + errMessage;
                    responseParameter.MWMessage = errMessage;
                    if (currCommunicationLog > 0)
                    {
                        // The updated response is encrypted and attached to the saved
                        // communication log, but only when that log got an id.
                        string strMessageData = RC5DataEncryption.EncryptData(Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter));
                        LogManager.LogCommunicationMessageAsync(null, strMessageData, null, null, 0, null, null, null, null, 0, null, currCommunicationLog, null);
                    }
                }
            }
        }

        #endregion "Operation Methods"

        #region "Helper Methods"

        /// <summary>
        /// Gathers every missing field before failing, so one error names all of them. For example
        /// ",MID,SecureHash" is trimmed to "MID,SecureHash".
        /// </summary>
        private bool ValidateRequiredFields(T requestParameter)
        {
            string requiredFields;
            try
            {
                requiredFields = string.Empty;
                if (requestParameter.MerchantId <= 0)
                {
                    requiredFields += "," + MwServerConstants.MID;
                }
                // The hash is required only while the secure-hash setting is on, the same setting
                // that gates the check in BeforeExecute.
                if (Framework.Manager.SysConfigurationManager.GetConfParamBool(Common.Constants.ConfParameterConstants.SecureHashEnabled))
                {
                    if (string.IsNullOrWhiteSpace(requestParameter.SecureHash))
                    {
                        requiredFields += "," + MwServerConstants.SecureHash;
                    }
                }
                if (!string.IsNullOrWhiteSpace(requiredFields))
                {
                    requiredFields = requiredFields.Trim(new char[] { ',' });
                    throw new SOLRANEXSystemException(string.Format(MwServerConstants.RequestFieldsRequiredError, requiredFields));
                }
            }
            catch (Exception ex)
            {
                //Log exception into database
                validationEx = ex;
                // Logged without a communication log id, because no log exists at validation time.
                LogManager.LogException(ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the signed string from the request fields and compares its hash with the one
        /// sent. Any failure is stored in validationEx and returns false.
        /// </summary>
        private bool ValidateRequestSecureHash(T requestParameter, long communicationLogId)
        {
            try
            {
                var hashParameters = new Dictionary<string, string>();
                hashParameters.Add(MwServerConstants.DateTimeLocalTrxn, requestParameter.DateTimeLocalTrxn);
                // The merchant id is formatted with no decimals and amounts with two decimals in
                // the invariant culture, e.g. 10 becomes "10.00". The string is then the same on
                // every server culture.
                hashParameters.Add(MwServerConstants.CardAcceptorIDcode, requestParameter.MerchantId.ToString("0"));
                // A null terminal id gives a null value, which ComposeData leaves out of the
                // signed string.
                hashParameters.Add(MwServerConstants.TerminalId, requestParameter.TerminalId?.ToString("0"));
                hashParameters.Add(MwServerConstants.ServiceCode, requestParameter.ServiceCode);
                hashParameters.Add(nameof(requestParameter.RefNumber), requestParameter.RefNumber);
                hashParameters.Add(MwServerConstants.AmountTrxn, requestParameter.AmountTrxn.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                hashParameters.Add(nameof(requestParameter.FeeAmount), requestParameter.FeeAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                hashParameters.Add(nameof(requestParameter.TipAmount), requestParameter.TipAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                hashParameters.Add(nameof(requestParameter.MerchantLimitType), requestParameter.MerchantLimitType.ToString());
                hashParameters.Add(nameof(requestParameter.MethodId), requestParameter.MethodId.ToString());
                hashParameters.Add(nameof(requestParameter.SameAmount), requestParameter.SameAmount.ToString());

                var strData = this.ComposeData(hashParameters);

                string securedHash = string.Empty;

                try
                {
                    // A failure to compute the hash is logged and turned into SecureHashError,
                    // which the outer catch then records as the validation failure.
                    securedHash = SecureHash.GenerateSecureHash(strData, MwServerConstants.PWMSSecretKey);
                }
                catch (Exception ex)
                {
                    LogManager.LogException(ex, communicationLogId);
                    throw new SOLRANEXSystemException(MwServerConstants.SecureHashError);
                }

                // The sent hash must match the computed one exactly.
                if (requestParameter.SecureHash != securedHash)
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
            catch (Exception ex)
            {
                //Log exception into database
                validationEx = ex;
                LogManager.LogException(ex, communicationLogId);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Joins the pairs as key=value in key order, skipping null or blank values, with &amp;
        /// between them. For example {B:"2", A:"1", C:""} gives "A=1&amp;B=2". A null dictionary
        /// gives an empty string.
        /// </summary>
        private string ComposeData(Dictionary<string, string> requestParameters)
        {
            if (requestParameters != null)
            {
                var data = string.Empty;

                requestParameters = requestParameters
                    .OrderBy(pair => pair.Key)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);

                foreach (var param in requestParameters)
                {
                    if (param.Value != null && !string.IsNullOrWhiteSpace(param.Value))
                        data += string.Format("{0}={1}&", param.Key, param.Value);
                }

                // Removes the trailing & left by the last pair.
                return data.Trim(new char[] { '&' });
            }
            return string.Empty;
        }

        #endregion "Helper Methods"
    }
    /// <summary>
    /// Closed form of the operation over the base request and response types, so callers need no
    /// type arguments.
    /// </summary>
    public class CheckMerchantLimit : CheckMerchantLimit<CheckMerchantLimitReq, CheckMerchantLimitRes>
    {
    }


}
