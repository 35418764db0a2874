/*
 * Handles a request to remove a merchant's digital QR terminal. ValidateRequest checks the
 * required fields and loads the merchant and terminal into fields. BeforeExecute fills the
 * internal request and, when secure hashing is enabled in configuration, checks the request hash.
 * Execute reads the flag and entities those two steps leave behind; inside one transaction it
 * writes an audit entry when the merchant's wallet account matches the terminal's, then deletes
 * the terminal. On success and on failure a communication log is saved; on failure the response
 * also carries an error code and message.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.MerchantMessages;
using Common.Message.PWMSMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using SOLRANEX.MerchantManagement;
using SOLRANEX.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SOLRANEX.PWMSManagement
{
    public class UnregisterMerchant<T, R> : CubeOperationBase<T, R>
        where T : UnregisterWalletMerchantReq, new()
        where R : UnregisterWalletMerchantRes, new()
    {
        /// <summary>
        /// Stays 0 until SaveCommunicationLogsAndExceptionLogs assigns it in Execute, so the hash
        /// check in BeforeExecute logs its errors against id 0.
        /// </summary>
        long currCommunicationLog = 0;
        /// <summary>
        /// Set by whichever validation step failed and passed on as the inner exception of the
        /// InvalidRequest error thrown in Execute.
        /// </summary>
        Exception validationEx = null;
        /// <summary>
        /// Loaded during field validation and may stay null when the lookup finds nothing;
        /// FillCommunicationLogObj allows for that.
        /// </summary>
        Merchant merchant = null;
        Terminal merchantTerminal = null;

        /// <summary>
        /// False until field validation succeeds; the secure hash check can later turn it back to
        /// false.
        /// </summary>
        bool isRequestValid = false;

        protected override void ValidateRequest(T requestParameter)
        {
            this.isRequestValid = this.ValidateRequiredFields(requestParameter);
        }

        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            // When required fields failed, the internal request is not filled and the hash is not
            // checked.
            if (this.isRequestValid)
            {
                this.FillInternalRequest(requestParameter);
                if (Framework.Manager.SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                {
                    // The hash result replaces the earlier flag, so a bad hash makes Execute
                    // reject the request.
                    this.isRequestValid = this.ValidateRequestSecureHash(requestParameter, currCommunicationLog);
                }
            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            try
            {
                if (!this.isRequestValid)
                {
                    // Caught by this method's own catch block, so the caller gets an error
                    // response rather than an exception.
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest, validationEx);
                }
                using (TransactionScope transactionScope = new TransactionScope())
                {
                    // The terminal's account is compared via GetValueOrDefault, so a terminal with
                    // no account counts as 0. For example, merchant account 15 against a terminal
                    // with none gives 15 != 0, and no audit is written.
                    if (merchant.WalletAccountId.HasValue && merchant.WalletAccountId.Value == merchantTerminal.WalletAccountId.GetValueOrDefault())
                    {

                        // Saved as constructed; its only role here is to supply the id that links
                        // the action log.
                        Audit audit = new Audit();
                        String oldDataSerialized = null;

                        WalletAccount currMerOldInfo = WalletAccountDBHelper.GetWalletAccountById(merchant.WalletAccountId.Value);

                        SaveMerchantReq oldDataRequest = new SaveMerchantReq();
                        oldDataRequest.MerchantWalletAccount = currMerOldInfo;

                        // A blank WalletAccount stands for the state after deletion, so the
                        // recorded change runs from the current account data to empty.
                        SaveMerchantReq newDataRequest = new SaveMerchantReq();
                        newDataRequest.MerchantWalletAccount = new WalletAccount();


                        SaveMerchant saveMerchant = new SaveMerchant();
                        saveMerchant.PipelineAction = PipelineActions.Add;
                        saveMerchant.PipelineOperation = PipelineOperations.Delete;
                        saveMerchant.FillCurrentDataForAuditFromRequest(oldDataRequest);
                        oldDataSerialized = Newtonsoft.Json.JsonConvert.SerializeObject(saveMerchant.GetChangingForAudit(newDataRequest, false, null));
                        string action = string.Format(PipeLineActionsConstants.AuditActionMessage, "Maker", "System", PipelineOperations.Delete.ToString());


                        AuditactionLog auditActionLog = new AuditactionLog()
                        {
                            ActionValue = action,
                            ActionDate = DateTime.Now,
                            ActionName = PipelineOperations.Delete.ToString(),
                            PipelineId = null,
                            OldDataUpdateSerialized = oldDataSerialized,
                            ActionType = (int?)PipelineActions.Delete,
                            OperationType = (int?)PipelineOperations.Delete,
                            Destination = merchant.MerchantRefId.ToString(),
                            BankId = merchant.BankId.GetValueOrDefault()
                        };
                        // The audit row must exist first because the action log stores its id.
                        int auditId = AuditsDBHelper.SaveAudit(audit);
                        auditActionLog.AuditId = auditId;
                        AuditActionLogDBHelper.SaveAuditActionLog(auditActionLog);

                    }
                    // The terminal is deleted whether or not the audit branch ran.
                    TerminalDBHelper.DeleteDigitalQRTerminal(merchant.MerchantRefId, merchantTerminal.NodeId);
                    // Without Complete, disposing the scope rolls back both the audit rows and the
                    // deletion. That happens when anything above throws.
                    transactionScope.Complete();
                }
                // The response is serialized unchanged from how it arrived, before the log is
                // saved.
                this.ExternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter);
                // The out parameter stores the new log id in the field, which the catch block also
                // relies on.
                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLog);
            }
            catch (Exception ex)
            {

                string mwMessage = string.Empty;
                // The generic InvalidRequest text is sent whatever the actual exception was.
                responseParameter.MWActionCode = Convert.ToString((int)ActionCodes.Error);
                mwMessage = MwServerConstants.InvalidRequest;
                responseParameter.MWMessage = mwMessage;
                this.ExternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter);
                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                long exId = Framework.Manager.LogManager.LogException(ex, currCommunicationLog);
                if (exId > 0)
                {
                    // For an exception id of 42, the message becomes the ticket text formatted
                    // with 42, then ":" and InvalidRequest.
                    mwMessage = string.Format(MwServerConstants.ErrorTicketFormat, exId) + ":" + mwMessage;
                    responseParameter.MWMessage = mwMessage;
                    // The encrypted final response is attached only when an earlier save produced
                    // a log id.
                    if (currCommunicationLog > 0)
                    {
                        String encryptedResponse = RC5DataEncryption.EncryptData(Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter));
                        Framework.Manager.LogManager.LogCommunicationMessageAsync(null, encryptedResponse, null, null, 0, null, null, null, null, 0, null, currCommunicationLog);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a comma-separated list of bad field names and throws if it is non-empty. The
        /// lookups still run when an id is zero or negative, so MerchantId 0 with no matching
        /// merchant adds MID twice, giving "MID,MID" after trimming. Any exception, including a
        /// failed lookup, is stored, logged with id 0 and turned into a false result.
        /// </summary>
        private bool ValidateRequiredFields(T requestParameter)
        {
            try
            {
                string checkField = string.Empty;
                if (requestParameter.MerchantId <= decimal.Zero)
                {
                    checkField = checkField + "," + MwServerConstants.MID;
                }
                merchant = MerchantDBHelper.GetMerchantByMerchantId(requestParameter.MerchantId, false);
                if (merchant == null)
                {
                    checkField = checkField + "," + MwServerConstants.MID;
                }

                if (requestParameter.TerminalId <= decimal.Zero)
                {
                    checkField = checkField + "," + MwServerConstants.TerminalId;
                }
                merchantTerminal = TerminalDBHelper.GetTerminalByTerminalId(requestParameter.TerminalId);
                if (merchantTerminal == null)
                {
                    checkField = checkField + "," + MwServerConstants.TerminalId;
                }

                if (Framework.Manager.SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                {
                    if (string.IsNullOrWhiteSpace(requestParameter.SecureHash))
                    {
                        checkField = checkField + "," + MwServerConstants.SecureHash;
                    }
                }

                if (!string.IsNullOrWhiteSpace(checkField))
                {
                    // Removes the leading comma that each append adds.
                    checkField = checkField.Trim(',');
                    string errorMessage = string.Format(MwServerConstants.RequestFieldsRequiredError, checkField);
                    throw new SOLRANEXSystemException(errorMessage);
                }
                return true;
            }
            catch (Exception exValdation)
            {
                this.validationEx = exValdation;
                Framework.Manager.LogManager.LogException(exValdation, 0);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the hash from the local transaction time, merchant id and terminal id using a
        /// fixed secret key, then compares it with the hash in the request. Any failure is stored
        /// in validationEx, added to ListExceptionDetails and returned as false rather than thrown.
        /// </summary>
        private bool ValidateRequestSecureHash(T requestParameter, long communicationLogId)
        {
            try
            {
                Dictionary<string, string> requestForSecureHashValidation = new Dictionary<string, string>();
                requestForSecureHashValidation.Add(MwServerConstants.DateTimeLocalTrxn, requestParameter.DateTimeLocalTrxn);
                // The "0" format drops decimals, so a MerchantId of 12345.00 becomes "12345"; the
                // sender must hash the same text.
                requestForSecureHashValidation.Add(MwServerConstants.CardAcceptorIDcode, requestParameter.MerchantId.ToString("0"));
                requestForSecureHashValidation.Add(MwServerConstants.TerminalId, requestParameter.TerminalId.ToString("0"));
                string composedData = ComposeData(requestForSecureHashValidation);
                string generatedSecureHash = string.Empty;
                try
                {
                    generatedSecureHash = SecureHash.GenerateSecureHash(composedData, MwServerConstants.PWMSSecretKey);
                }
                catch (Exception exSecureHash)
                {
                    Framework.Manager.LogManager.LogException(exSecureHash, communicationLogId);
                    throw new SOLRANEXSystemException(MwServerConstants.SecureHashError);
                }

                // An ordinal, case-sensitive comparison, so a hash in a different letter case is
                // rejected.
                if (requestParameter.SecureHash != generatedSecureHash)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
                }

                return true;

            }
            catch (Exception exSecureHashValidation)
            {
                this.validationEx = exSecureHashValidation;
                ListExceptionDetails.Add(new Framework.Core.ExceptionDetails(exSecureHashValidation));
            }
            return false;
        }

        /// <summary>
        /// Sorts the pairs by key and joins them as key=value separated by "&amp;", skipping null
        /// or blank values. For example A=1, B="" and C=3 give "A=1&amp;C=3"; a null dictionary
        /// gives an empty string.
        /// </summary>
        private string ComposeData(Dictionary<string, string> requestParameters)
        {
            if (requestParameters == null)
            {
                return string.Empty;
            }
            string composedData = string.Empty;

            // Sorting gives the hashed string a fixed field order, whatever order the entries were
            // added in.
            requestParameters = requestParameters.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var item in requestParameters)
            {
                if (item.Value != null && !string.IsNullOrWhiteSpace(item.Value))
                {
                    composedData += string.Format("{0}={1}&", item.Key, item.Value);
                }
            }
            return composedData.Trim('&');
        }

        /// <summary>
        /// Tolerates a missing merchant or terminal so a log can still be written for requests that
        /// failed validation.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            CommunicationLog log = new CommunicationLog
            {
                RequestDateTime = request.DateTimeLocalTrxn,
                MerchantRefId = merchant == null ? (int?)null : merchant.MerchantRefId,
                TerminalNodeId = merchantTerminal == null ? (int?)null : merchantTerminal.NodeId,
            };
            return log;
        }



    }

    /// <summary>
    /// Fixes the generic class to the concrete wallet request and response types.
    /// </summary>
    public class UnregisterMerchant : UnregisterMerchant<UnregisterWalletMerchantReq, UnregisterWalletMerchantRes>
    {

    }

}
