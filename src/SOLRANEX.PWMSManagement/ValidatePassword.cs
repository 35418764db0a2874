/*
 * Checks a merchant user's password and returns Success or Failure. ValidateRequest checks
 * MerchantId and, when hashing is enabled, SecureHash. BeforeExecute then verifies the hash over
 * MerchantId, DateTimeLocalTrxn and the password as sent, and loads the merchant and its channel.
 * Execute decrypts the password and checks it through the SimpleMembershipProvider for the
 * merchant's first user profile. Because these steps pass state through instance fields, they must
 * run in that order, one request per instance. Any failure, validation included, ends in the catch
 * block that sets the system-error action code and logs the exception under a ticket id.
 */
using Common.Constants;
using Common.Definitions;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Common.Message.PWMSMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;
using Framework.Manager;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web.Security;
using WebMatrix.WebData;

namespace SOLRANEX.PWMSManagement
{
    /// <summary>
    /// Accepts any request and response subtype that has a parameterless constructor.
    /// </summary>
    public class ValidatePassword<T, R> : CubeOperationBase<T, R> where T : ValidatePasswordReq, new() where R : ValidatePasswordRes, new()
    {
        /// <summary>
        /// Receives the id from SaveCommunicationLogsAndExceptionLogs; the catch path appends the
        /// encrypted response only when it is above zero.
        /// </summary>
        long currCommunicationLog;
        /// <summary>
        /// Only ValidateRequiredFields can set it true, and later checks can only turn it false, so
        /// the first failed check stays failed.
        /// </summary>
        bool isRequestValid = false;
        Exception validationEx = null;
        Merchant merchant = null;
        /// <summary>
        /// Filled by ValidateMerchant, which rejects a channel without a wallet account; Execute
        /// does not read it.
        /// </summary>
        FetchMerchantChannelRes merchantChannel = null;

        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            CommunicationLog objCommunicationLog = new CommunicationLog
            {
                RequestDateTime = request.DateTimeLocalTrxn,
                MerchantRefId = merchant?.MerchantRefId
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
                // Failed validation is raised here so it goes through the same catch, error code
                // and logging as runtime errors.
                if (!isRequestValid)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest, validationEx);
                }
                // Takes the first profile for the merchant with no filter; when there is none,
                // Success and MWMessage keep their defaults and the call is still logged as a
                // normal response.
                var user = UserProfileDBHelper.GetMerchantUserProfiles(merchant.MerchantRefId).FirstOrDefault();
                if (user != null)
                {
                    // The cast throws if the configured membership provider is another type; the
                    // catch below turns that into a system error.
                    SimpleMembershipProvider provider = (SimpleMembershipProvider)Membership.Provider;
                    // The password arrives RC5-encrypted and is decrypted only here; the hash
                    // check in BeforeExecute ran over the encrypted text.
                    bool success = provider.ValidateUser(user.UserName, RC5DataEncryption.DecryptData(requestParameter.Password));
                    responseParameter.Success = success ? SuccessEnum.Success : SuccessEnum.Failure;
                    // MWMessage is the enum name, so it reads Success or Failure.
                    responseParameter.MWMessage = responseParameter.Success.ToString();
                }
                InternalResponse = JsonConvert.SerializeObject(responseParameter);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
            }
            catch (Exception ex)
            {
                string exMessage = string.Empty;
                // The catch path records the system-error action code and InvalidRequest as the
                // fallback message, saves the log, then logs the exception against that log id.
                responseParameter.MWActionCode = Convert.ToString((byte)ActionCodeEnum.systemError);
                exMessage = MwServerConstants.InvalidRequest;
                InternalResponse = JsonConvert.SerializeObject(responseParameter);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                long errorTicketId = LogManager.LogException(ex, currCommunicationLog);
                // With a ticket id, MWMessage becomes the ErrorTicketFormat text for that id, then
                // ":", then InvalidRequest; without one, MWMessage is left unchanged.
                if (errorTicketId > 0)
                {
                    exMessage = string.Format(MwServerConstants.ErrorTicketFormat, errorTicketId) + ":" + exMessage;
                    responseParameter.MWMessage = exMessage;
                    if (currCommunicationLog > 0)
                    {
                        String message = RC5DataEncryption.EncryptData(JsonConvert.SerializeObject(responseParameter));
                        LogManager.LogCommunicationMessageAsync(null, message, cLogId: currCommunicationLog);
                    }
                }
            }
        }

        /// <summary>
        /// Only MerchantId, plus SecureHash when hashing is enabled, is required; Password is not
        /// checked here, so an empty one reaches the membership check.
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
        /// Signs CardAcceptorIDcode, DateTimeLocalTrxn and Password; because ComposeData drops
        /// blank values, an empty password is left out of the signed string rather than rejected.
        /// </summary>
        bool ValidateRequestSecureHash(T request)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, string> inputParams = new System.Collections.Generic.Dictionary<string, string>();
                inputParams.Add(MwServerConstants.CardAcceptorIDcode, request.MerchantId.ToString("0"));
                inputParams.Add(MwServerConstants.DateTimeLocalTrxn, request.DateTimeLocalTrxn);
                inputParams.Add(nameof(request.Password), request.Password);
                string strUniqueData = ComposeData(inputParams);

                string generatedSecureHash = string.Empty;
                try
                {
                    // Hashing errors are logged in full but rethrown as a generic SecureHashError;
                    // a hash that differs in any character, including letter case, fails below.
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
        /// Sorts by key with the default string comparer and joins the non-blank values as
        /// key=value pairs separated by '&amp;'. Example: {Password="x9", DateTimeLocalTrxn=" "}
        /// gives "Password=x9". A null dictionary gives an empty string.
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
        /// Loads the merchant, then its channel through FetchMerchantChannel; a missing merchant or
        /// a channel without a wallet account leaves the request invalid and records the exception.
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
    /// <summary>
    /// Closes the generic operation over the base request and response types so callers need no
    /// type arguments.
    /// </summary>
    public class ValidatePassword : ValidatePassword<ValidatePasswordReq, ValidatePasswordRes>
    {
    }
}
