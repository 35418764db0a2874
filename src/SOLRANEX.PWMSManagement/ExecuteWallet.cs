/*
 * Processes one wallet transaction request from start to finish. It checks the required fields, an
 * optional secure hash and the merchant–terminal link. It then stores the receiving transaction,
 * and for service codes 03, 05 and 09 also a sender-side transaction, before settling shadow
 * balances. ValidateRequest, BeforeExecute and Execute pass their results through instance fields
 * such as the validity flag, the loaded merchant and terminal records, the stored transactions and
 * the QR order, so each step relies on the one before it having run on the same instance.
 * Callbacks, push notifications, fee rows, refund details and payment-order confirmation are
 * queued as Hangfire background jobs whose arguments are captured when they are queued, and a
 * trace is collected throughout and written when Execute ends.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Common.Message.PWMSMessages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Common.Message.BalanceManagement;
using Hangfire;
using Common.Message.IntegrationMessages.PayInterface;
using Common.Message.IntegrationMessages;
using SOLRANEX.Utilities;
using Common.Message.IntegrationMessages.Invoice;
using SOLRANEX.DBHelper;
using Framework.Manager;

namespace SOLRANEX.PWMSManagement
{
    /// <summary>
    /// Generic over the request and response types; the closed ExecuteWallet at the end of the file
    /// uses the base wallet messages. Every per-request value lives in the fields below, so one
    /// instance must not be shared between concurrent requests.
    /// </summary>
    public class ExecuteWallet<T, R> : Framework.Core.CubeOperationBase<T, R>
        where T : WalletTrxnReq, new()
        where R : WalletTrxnRes, new()
    {
        /// <summary>
        /// Id of the communication log row. It stays 0 until SaveCommunicationLogsAndExceptionLogs
        /// returns one through its out parameter near the end of Execute. The catch block attaches
        /// the encrypted response only when this id is above 0.
        /// </summary>
        private long currCommunicationLog = 0;
        /// <summary>
        /// Set by ValidateRequiredFields, then narrowed by the secure hash and merchant–terminal
        /// checks in BeforeExecute. Once it is false no later check runs, and Execute turns it into
        /// a SOLRANEXSystemException.
        /// </summary>
        private bool isRequestValid = false;
        /// <summary>
        /// Holds the exception from whichever validation step failed. Execute passes it as the
        /// inner exception, so the first reason still reaches the exception log.
        /// </summary>
        private Exception validationEx = null;
        /// <summary>
        /// Merchant and terminal of the receiving side, loaded by ValidateTerminalWithMerchant. The
        /// merchant may be replaced by the merchant the terminal is actually linked to.
        /// </summary>
        private Merchant merchant = null;
        private Terminal terminal = null;
        /// <summary>
        /// Sender-side records, filled only for service codes 03, 05 and 09. They stay null
        /// otherwise, which is why Execute touches them only under those codes.
        /// </summary>
        private Merchant senderMerchant = null;
        private Terminal senderTerminal = null;
        /// <summary>
        /// Terminal-to-merchant link rows. StoreTransaction copies their MerchantBranchId onto the
        /// stored transaction when a link is passed in.
        /// </summary>
        private TerminalMerchant senderMerchantTerminal = null;
        private TerminalMerchant merchantTerminal = null;
        /// <summary>
        /// Bank of the receiving merchant, set through the out parameter of
        /// ValidateTerminalWithMerchant. StoreTransaction reads it for the validity settings when
        /// it creates a QR order.
        /// </summary>
        private Nullable<long> bankId;
        /// <summary>
        /// The receiving-side transaction as saved, plus its shallow copy, which the merchant
        /// callback job later updates with the reported state.
        /// </summary>
        private Transaction transaction;
        private Transaction transactionNotification;
        /// <summary>
        /// Sender-side pair, set only by the 03, 05 and 09 branches. While it is null, the refund
        /// branch falls back to the receiving transaction for the original id and the bank.
        /// </summary>
        private Transaction senderTransaction;
        private Transaction senderTransactionNotification;
        /// <summary>
        /// Id of the sender-side transaction. It stays 0 unless code 03, 05 or 09 stored one, and
        /// FillCommunicationLogObj writes it as TransactionLogId.
        /// </summary>
        private long trxnId = 0;
        /// <summary>
        /// Channel of the receiving merchant, fetched during validation. Only its WalletAccountId
        /// is checked here; NotifyTransaction fetches its own copy when it runs.
        /// </summary>
        private FetchMerchantChannelRes merchantChannel = null;
        /// <summary>
        /// A timestamped trace that every stage appends to. Execute writes it in one call at the
        /// end and also returns it on the response.
        /// </summary>
        private StringBuilder messageToBeLogged = new StringBuilder();
        /// <summary>
        /// QR order for this payment. Execute finds it by order id or PWMS transaction id, or
        /// StoreTransaction creates it. StoreTransaction reads it to set OrderId and URN on every
        /// transaction it stores.
        /// </summary>
        private QROrder qrOrder = null;

        /// <summary>
        /// Static, so one lock object is shared by every instance in the process. Execute holds it
        /// across the duplicate check and all stores.
        /// </summary>
        public static readonly object txnLock = new object();

        /// <summary>
        /// Builds the log row from the request time and whatever validation found. Merchant or
        /// terminal may still be null after an early validation failure, and then the reference id
        /// or node id is null. TransactionLogId is the sender-leg id, so it is 0 for codes other
        /// than 03, 05 and 09.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            return new CommunicationLog
            {
                RequestDateTime = request.DateTimeLocalTrxn,
                TransactionLogId = trxnId,
                MerchantRefId = merchant == null ? default(int?) : merchant.MerchantRefId,
                TerminalNodeId = terminal == null ? default(int?) : terminal.NodeId

            };
        }


        /// <summary>
        /// First stage. Only the required-field check runs here, and its result gates everything in
        /// BeforeExecute.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            // Each request starts its trace with its reference number. The same builder then
            // collects lines from every stage until Execute writes it out.
            messageToBeLogged.AppendLine("-------------------------------------------" +
                                          "Start of ExecuteWallet " + DateTime.Now);
            messageToBeLogged.AppendLine("TransactionID: " + requestParameter.ReferenceNumber + " ");
            messageToBeLogged.AppendLine("Cube: Before ValidateRequest " + DateTime.Now + " ");
            // A false result leaves validationEx set and skips the rest of validation.
            this.isRequestValid = ValidateRequiredFields(requestParameter);
            messageToBeLogged.AppendLine(string.Format("Cube: After ValidateRequest and isRequestValid = " + this.isRequestValid + " at " + DateTime.Now + " "));

        }

        /// <summary>
        /// Second stage, run only when the required fields passed. FillInternalRequest runs before
        /// the checks, so it still happens if the hash or merchant check then fails.
        /// </summary>
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            if (this.isRequestValid)
            {
                messageToBeLogged.AppendLine("Cube: Before FillInternalRequest " + DateTime.Now + " ");
                this.FillInternalRequest(requestParameter);
                messageToBeLogged.AppendLine("Cube: After FillInternalRequest " + DateTime.Now + " ");

                // The hash is checked only while the SecureHashEnabled setting is on.
                // ValidateRequiredFields reads the same setting to require a SecureHash value, so
                // the two checks stay in step.
                if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                {
                    //Secure hash validation
                    this.isRequestValid = ValidateRequestSecureHash(requestParameter);
                }

                // The merchant and terminal database lookups run only after the hash matched. They
                // fill the merchant, terminal and sender fields that Execute depends on.
                if (this.isRequestValid)
                {
                    //Validate the Terminal is Part of this Merchant
                    this.isRequestValid = ValidateTerminalWithMerchant(requestParameter, out bankId);


                }
            }
        }

        /// <summary>
        /// Last stage. A failed validation, a duplicate reference and a full store-and-settle run
        /// all end by writing messageToBeLogged. Any exception raised inside the try block is
        /// caught and answered with a reversal action code. This covers business failures from
        /// StoreTransaction and from the top-up balance check.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            try
            {
                //if there is an exception with validation
                if (!this.isRequestValid)
                {
                    // Turning the flag into an exception sends failed requests down the same catch
                    // path, so they also get a reversal code, a log row and a ticket.
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest, validationEx);
                }

                // Maps the service code to a processing code, then picks the one MT700 transaction
                // type with that code. Single throws if the cache holds none or more than one, and
                // the catch block reports that as a failed request.
                int processingCode = SOLRANEX.Utilities.TransactionTypeUtility.GetProcessingCode(requestParameter.ServiceCode);
                var txnType = CacheManager.Instance.TransactionTypesList.Single(x => x.ProcessingCode == Convert.ToString(processingCode) && x.MessageTypeID ==
                        MessageTypeConstants.MT700.ToString());

                //if is business exception
                if (requestParameter.IsLogForBusinessExp)
                {
                    //Store Transaction
                    StoreBussinessExceptionTransaction(requestParameter.AmountTrxn, merchant, terminal, txnType.TransactionTypeId, requestParameter.ReferenceNumber);
                }
                else
                {
                    //if this transaction id is already exist then send the response
                    bool transactionAlreadyExist = false;
                                        
                    // OrderId must be numeric text here, because Convert.ToInt64 throws on
                    // anything else and the request then fails through the catch block. When no
                    // order is found this way, the PWMS transaction id is tried next.
                    if(!string.IsNullOrEmpty(requestParameter.OrderId))
                    {
                        qrOrder = SOLRANEX.DBHelper.QROrderDBHelper.GetQROrder(Convert.ToInt64(requestParameter.OrderId));
                    }

                    // Fallback lookup. qrOrder stays null when neither key is present or nothing
                    // matches, and StoreTransaction may then create one.
                    if (qrOrder == null && requestParameter.PWMSTxnId > 0)
                    {
                        qrOrder = SOLRANEX.DBHelper.QROrderDBHelper.GetQROrderByPWMSTxnId(requestParameter.PWMSTxnId);
                    }
                    
                    //one request at a time checks its reference and stores it, so that a retry is not stored twice
                    lock (txnLock)
                    {
                    // Looks up earlier transactions with the same external reference. A match
                    // counts as a duplicate only when both the transaction type and the merchant
                    // agree, so the same reference can be stored for another type or merchant.
                    var transactions = SOLRANEX.DBHelper.TransactionDBHelper.GetTransactionsByExternalReceiptNumber(requestParameter.ReferenceNumber);
                    if (transactions != null && transactions.Count > 0)
                    {
                        foreach (Transaction transaction in transactions)
                        {
                            if (transaction.TxnTypeId == txnType.TransactionTypeId && transaction.MerchantRefId == merchant.MerchantRefId)
                            {
                                // A duplicate is answered with the stored transaction id. Nothing
                                // is stored, settled or notified again, and the communication log
                                // is skipped further down.
                                transactionAlreadyExist = true;
                                messageToBeLogged.AppendLine("Cube: Transaction Already Executed " + transaction.ID + " ");
                                responseParameter.ReferenceNumber = transaction.ID;
                                //If transaction type is refund && refund type is full or partial only
                                if (requestParameter.ServiceCode == "11" || requestParameter.ServiceCode == "08" || requestParameter.ServiceCode == "09")
                                {
                                    // For refund codes, the duplicate response still carries the
                                    // bank's multi-refund setting. It comes from the merchant's
                                    // bank, which validation already required to be non-null.
                                    bankId = merchant.BankId;
                                    long merchantBankId = bankId.Value;
                                    var isMultiRefundEnabled = Framework.Manager.SysConfigurationManager.EnableMultiRefundTransactionPerBank(merchantBankId);
                                    responseParameter.EnableMultiRefundPerBank = isMultiRefundEnabled;
                                }
                                break;
                            }
                        }
                    }

                    // Everything from here to the end of the lock runs only for a new reference.
                    if (transactionAlreadyExist == false)
                    {
                        Common.DbPropertyLayer.UserNotification userNotificationToUpdate = null;
                        // The pending user notification is read now, inside the lock, and queued
                        // to be marked paid later.
                        if (requestParameter.PWMSTxnId > 0)
                        {
                            userNotificationToUpdate = DBHelper.UserNotificationDBHelper.GetUserNotification(txnId: null, pwmsTxnid: requestParameter.PWMSTxnId);
                        }
                        // Same predicate as txnType above, so both variables hold the same cached
                        // type.
                        TransactionTypes transactionTypes = Framework.Manager.CacheManager.Instance.TransactionTypesList.Single(x => x.ProcessingCode == Convert.ToString(processingCode) && x.MessageTypeID ==
                            MessageTypeConstants.MT700.ToString());

                        List<Transaction> OriginalTransactions = null;
                        // Original transactions are loaded only for refunds, top-ups and M2M
                        // refund sends. StoreTransaction uses them to link the new row and, for
                        // some refunds, to mark the originals as refunded.
                        if (transactionTypes.IsRefund || transactionTypes.TransactionTypeId == (int)TransactionTypeLookup.TopUp || transactionTypes.TransactionTypeId == (int)TransactionTypeLookup.M2MRefundSend)
                        {
                            OriginalTransactions = DBHelper.TransactionDBHelper.GetTransactionsByExternalReceiptNumber(referenceNumber: requestParameter.OriginalTahweelTransactionId);
                        }

                        if (transactionTypes.TransactionTypeId == (int)TransactionTypeLookup.TopUp)
                        {
                            // A top-up reserves the full amount including fee and tip before
                            // anything is stored. For example, 10000 + 150 + 50 gives 10200, in
                            // the request's units.
                            decimal amount = requestParameter.AmountTrxn + requestParameter.FeeAmount + requestParameter.TipAmount;
                            //Validate wallet balance is sufficient
                            Framework.Core.ValidateShadowBalance validateBalance = new Framework.Core.ValidateShadowBalance();
                            messageToBeLogged.AppendLine("Cube: Before ShadowBalanceCheckLimit " + DateTime.Now + " ");
                            var response = validateBalance.ShadowBalanceCheckLimit(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
                            {
                                CurrentMerchant = merchant,
                                TxnAmount = amount.ToString(),
                                TerminalId = Convert.ToString(terminal.TerminalId),
                                TxnTypeId = (int)TransactionTypeLookup.TopUp,
                                CurrencyId = Convert.ToInt32(SOLRANEXConstants.EGPCurrencyCode)
                            });
                            messageToBeLogged.AppendLine("Cube: After ShadowBalanceCheckLimit " + DateTime.Now + " ");

                            // A failed call and a call that did not update the shadow balance both
                            // abort the request with the returned message, before any transaction
                            // row exists.
                            if (!response.Success || !response.IsShadowUpdated)
                            {
                                throw new SOLRANEXBusinessException(response.ErrorMessage);
                            }
                        }

                        //Store Transaction in table
                        messageToBeLogged.AppendLine("Cube: Before StoreTransaction " + DateTime.Now + " ");
                        // Stores the receiving-side row. For codes 03, 05 and 09 the sender-side
                        // row is stored afterwards by a second call, and both calls share the
                        // qrOrder field.
                        var tranNotification = StoreTransaction(requestParameter.AmountTrxn, requestParameter.FeeAmount, requestParameter.TipAmount,
                                requestParameter.SenderMobileNumber, requestParameter.ReferenceNumber, requestParameter.SenderName, merchant,
                                terminal, merchantTerminal, transactionTypes.TransactionTypeId, currCommunicationLog, requestParameter.PWMSTxnId,
                                requestParameter.TahweelSchemeName, requestParameter.OriginalTahweelTransactionId, OriginalTransactions, requestParameter.PayerAccount, requestParameter.OrderId, requestParameter.AdditionalDataField);

                        transaction = tranNotification.Item1;
                        transactionNotification = tranNotification.Item2;
                        messageToBeLogged.AppendLine("Cube: After StoreTransaction " + DateTime.Now + " ");
                        // The receiving transaction id becomes the response reference that clients
                        // see. It is also passed to the refund-details job and used as TransId in
                        // the receiver notification.
                        responseParameter.ReferenceNumber = transaction.ID;

                        if (transactionTypes.IsRefund)
                        {
                            // Refund details are recorded only when the request names a refund
                            // source. InsertRefundTransactionDetails reads RefundSource.Value, so
                            // without this check that job would throw.
                            if (requestParameter.RefundSource != null)
                            {
                                messageToBeLogged.AppendLine("Cube: Before SaveRefundTransactionDetails " + DateTime.Now + " ");
                                // Hangfire serializes the request and the id when the job is
                                // queued, so the job sees them as they are at this moment.
                                BackgroundJob.Enqueue(() => this.InsertRefundTransactionDetails(requestParameter, responseParameter.ReferenceNumber));
                                messageToBeLogged.AppendLine("Cube: After SaveRefundTransactionDetails " + DateTime.Now + " ");
                            }
                        }

                        //Asynchronous Update Payment Order status 
                        BackgroundJob.Enqueue(() => this.UpdatePaymentOrderStatus(requestParameter, merchant, terminal));
                                               
                        //Asynchronous Update notification status
                        if (requestParameter.PWMSTxnId > 0)
                        {
                            // The notification was read before the transaction was stored. The job
                            // marks it paid only if it is not already paid.
                            BackgroundJob.Enqueue(() => this.UpdateNotificationStatus(userNotificationToUpdate));
                        }

                        //M2M Send Receive (Wallet to Wallet) (T2)
                        if (requestParameter.ServiceCode == "03")
                        {
                            // Code 03 stores a mirror row for the sending wallet, with the sender
                            // merchant and terminal and the receiver's mobile number and name. It
                            // passes no PWMS transaction id or order data, so StoreTransaction
                            // skips QR order handling for it. The row still picks up OrderId and
                            // URN from qrOrder when one is set.
                            TransactionTypes txnTypeM2MSender = Framework.Manager.CacheManager.Instance.TransactionTypesList.Single(x => x.ProcessingCode == ProcessingCodeConstants.PC3.ToString()
                                && x.MessageTypeID == MessageTypeConstants.MT700.ToString());
                            messageToBeLogged.AppendLine("Cube: Before StoreTransaction in case M2MSendReceive " + DateTime.Now + " ");
                            var tran = StoreTransaction(requestParameter.AmountTrxn, requestParameter.FeeAmount, requestParameter.TipAmount,
                                requestParameter.ReceiverMobileNumber, requestParameter.ReferenceNumber, requestParameter.ReceiverName, senderMerchant, senderTerminal,
                                senderMerchantTerminal, txnTypeM2MSender.TransactionTypeId, currCommunicationLog, 0, requestParameter.TahweelSchemeName,
                                requestParameter.OriginalTahweelTransactionId, OriginalTransactions, requestParameter.PayerAccount, null, null);
                            senderTransaction = tran.Item1;
                            senderTransactionNotification = tran.Item2;
                            messageToBeLogged.AppendLine("Cube: After StoreTransaction in case M2MSendReceive " + DateTime.Now + " ");
                            // trxnId now points at the sender row. FillCommunicationLogObj and the
                            // sender push notification both use it.
                            trxnId = senderTransaction.ID;
                        }
                        //BankToWallet (T5) 
                        else if (requestParameter.ServiceCode == "05")
                        {
                            // Code 05 stores the sender row like code 03, but records the
                            // request's sender name instead of the receiver name.
                            TransactionTypes txnTypeBanktoWallet = Framework.Manager.CacheManager.Instance.TransactionTypesList.Single(x => x.ProcessingCode == ProcessingCodeConstants.PC5.ToString()
                            && x.MessageTypeID == MessageTypeConstants.MT700.ToString());
                            messageToBeLogged.AppendLine("Cube: Before StoreTransaction in case DepositSendReceive " + DateTime.Now + " ");
                            var tran = StoreTransaction(requestParameter.AmountTrxn, requestParameter.FeeAmount, requestParameter.TipAmount,
                                requestParameter.ReceiverMobileNumber, requestParameter.ReferenceNumber, requestParameter.SenderName, senderMerchant, senderTerminal,
                                senderMerchantTerminal, txnTypeBanktoWallet.TransactionTypeId, currCommunicationLog, 0, requestParameter.TahweelSchemeName,
                                requestParameter.OriginalTahweelTransactionId, OriginalTransactions, requestParameter.PayerAccount, null, null);
                            senderTransaction = tran.Item1;
                            senderTransactionNotification = tran.Item2;
                            trxnId = senderTransaction.ID;
                            messageToBeLogged.AppendLine("Cube: After StoreTransaction in case DepositSendReceive " + DateTime.Now + " ");
                        }
                        //Refund M2M Send Transaction (T8)
                        else if (requestParameter.ServiceCode == "09")
                        {
                            // Code 09 also stores a sender row. Its refund details are keyed by
                            // the sender transaction id, not the receiving one.
                            TransactionTypes txnTypeM2MRefundSender = Framework.Manager.CacheManager.Instance.TransactionTypesList.Single(x => x.ProcessingCode == ProcessingCodeConstants.PC8.ToString()
                                && x.MessageTypeID == MessageTypeConstants.MT700.ToString());
                            messageToBeLogged.AppendLine("Cube: Before StoreTransaction in case M2MRefundSendReceive " + DateTime.Now + " ");
                            var tran = StoreTransaction(requestParameter.AmountTrxn, requestParameter.FeeAmount, requestParameter.TipAmount,
                                requestParameter.ReceiverMobileNumber, requestParameter.ReferenceNumber, requestParameter.SenderName, senderMerchant, senderTerminal,
                                senderMerchantTerminal, txnTypeM2MRefundSender.TransactionTypeId, currCommunicationLog, 0, requestParameter.TahweelSchemeName,
                                requestParameter.OriginalTahweelTransactionId, OriginalTransactions, requestParameter.PayerAccount, null, null);
                            senderTransaction = tran.Item1;
                            senderTransactionNotification = tran.Item2;
                            messageToBeLogged.AppendLine("Cube: After StoreTransaction in case M2MRefundSendReceive " + DateTime.Now + " ");
                            trxnId = senderTransaction.ID;

                            if (requestParameter.RefundSource != null)
                            {                                
                                BackgroundJob.Enqueue(() => this.InsertRefundTransactionDetails(requestParameter, trxnId));
                            }
                        }

                        //Store the Refund SB
                        if (requestParameter.ServiceCode == "04" || requestParameter.ServiceCode == "00" || requestParameter.ServiceCode == "03")
                        {
                            // Codes 04, 00 and 03 open a refund shadow balance row for the new
                            // transaction, with nothing refunded yet. The refund branch below
                            // updates such rows by original transaction id.
                            BackgroundJob.Enqueue(() => SOLRANEX.DBHelper.RefundShadowBalanceDBHelper.RefundShadowBalanceInsert(new Common.DbPropertyLayer.RefundShadowBalance
                            {
                                TxnId = transaction.ID,
                                RunningDR = 0,
                                RunningDRCount = 0
                            }));
                        }
                        else if (requestParameter.ServiceCode == "11" || requestParameter.ServiceCode == "08" || requestParameter.ServiceCode == "09")
                        {
                            //Total Amount Refund for this transaction
                            long OriginalTxnId = senderTransaction == null ? transaction.OriginalTxnId.Value : senderTransaction.OriginalTxnId.Value;
                            // For codes 11 and 08, senderTransaction is still null, so the
                            // receiving row supplies the original id and the merchant supplies the
                            // bank. For 09 the sender row and sender merchant are used instead.
                            // OriginalTxnId.Value throws InvalidOperationException if that row has
                            // no original.
                            long merchantBankId = senderTransaction == null ? merchant.BankId.Value : senderMerchant.BankId.Value;

                            //Get Configuration for multirefund
                            bool isMultiRefundEnabled = Framework.Manager.SysConfigurationManager.EnableMultiRefundTransactionPerBank(merchantBankId);
                            responseParameter.EnableMultiRefundPerBank = isMultiRefundEnabled;

                            // Every row of the original reference is marked refunded once the
                            // refund total equals the original ConsumerAmount, or straight away
                            // when multi-refund is off for the bank. Example: with an original of
                            // 5000 and multi-refund on, a total of 2000 leaves the rows open,
                            // while a total of 5000 marks them.
                            decimal TotalAmountRefund = TransactionDBHelper.GetTotalAmountRefundForTransaction(OriginalTxnId);
                            var originalTxn = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(OriginalTxnId);
                            //No enable Multi Refund - Full Refund              
                            if (TotalAmountRefund == originalTxn.ConsumerAmount || !isMultiRefundEnabled)
                            {
                                List<Transaction> transactionList = TransactionDBHelper.GetTransactionsByExternalReceiptNumber(requestParameter.OriginalTahweelTransactionId);
                                foreach (var item in transactionList)
                                {
                                    item.IsRefunded = true;
                                    TransactionDBHelper.SaveTransaction(item);
                                }
                            }

                            // A background job adds this request's amount to the refund shadow
                            // balance row of the original transaction.
                            BackgroundJob.Enqueue(() => SOLRANEX.DBHelper.RefundShadowBalanceDBHelper.UpdateRefundShadowBalance(new Common.Message.Framework.core.RefundShadowBalanceReq
                            {
                                TxnId = OriginalTxnId,
                                RefundTrxnAmount = requestParameter.AmountTrxn,
                                MethodId = 1
                            }));
                        }

                        //Send Notifications using the Async
                        SendNotifications(requestParameter, responseParameter, transactionTypes);

                        //Update the Shadow Balance to be after updating Send Transaction Notification
                        messageToBeLogged.AppendLine("Cube: Before ShadowBalanceSucess " + DateTime.Now + " ");
                        // Settles the receiving row after SendNotifications has queued its jobs.
                        // Those jobs carry serialized copies of the transactions, so settlement
                        // here does not change what they report.
                        ShadowBalanceSucess(transaction, merchant, requestParameter.FeeAmount, requestParameter.TipAmount);
                        messageToBeLogged.AppendLine("Cube: After ShadowBalanceSucess " + DateTime.Now + " ");

						//M2MSendReceive (T2)
                        if (requestParameter.ServiceCode == "03" || requestParameter.ServiceCode == "05" || requestParameter.ServiceCode == "09")
                        {
                            // Second settlement, for the sender row of codes 03, 05 and 09, using
                            // the same fee and tip as the receiving row.
                            ShadowBalanceSucess(senderTransaction, senderMerchant, requestParameter.FeeAmount, requestParameter.TipAmount);
                        }
                    }
                    }

                    //Set internal response
                    this.InternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter);

                    //Update payment status or not
                    bool isUseSignalR = false;
                    // A missing or unparsable setting leaves isUseSignalR false.
                    bool.TryParse(Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.IsUseSignalR), out isUseSignalR);
                    // The status check is queued only for orders whose source is the merchant
                    // website. An order that StoreTransaction just created has source Csharp, so
                    // no check runs for it.
                    if (isUseSignalR && qrOrder != null && qrOrder.OrderSource == (int)OrderSources.MerchantWebsite)
                    {
                        BackgroundJob.Enqueue(() => CheckTxnStatus(qrOrder));
                    }

                    // Duplicates skip the communication log, so currCommunicationLog stays 0 for
                    // them.
                    if (!transactionAlreadyExist)
                        this.SaveCommunicationLogsAndExceptionLogs(this.
                            FillCommunicationLogObj(requestParameter),
                                         out currCommunicationLog, requestParameter.PWMSTxnId);
                }
            }
            catch (Exception ex)
            {
                // Every failure gets the reversal action code. errorCode starts as the generic
                // invalid-request code and gets a ticket prefix only when logging returns a
                // positive ticket.
                string errorCode = string.Empty;
                responseParameter.MWActionCode = Convert.ToInt32(MWActionCodeEnum.ReversalRequest).ToString();
                errorCode = MwServerConstants.InvalidRequest;

                this.InternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter);
                // The log row is saved before the exception is logged, so its id can tag the
                // exception entry.
                this.SaveCommunicationLogsAndExceptionLogs(
                    this.FillCommunicationLogObj(requestParameter),
                     out currCommunicationLog, requestParameter.PWMSTxnId);

                //logging in the log manager and get ticketnumber
                long ticketNumber = Framework.Manager.LogManager.LogException(ex, currCommunicationLog);

                if (ticketNumber > 0)
                {
                    messageToBeLogged.AppendLine("Cube: There are an exception happened while executing ExecuteWallet at SOLRANEX with ID : " + ticketNumber + " at " + DateTime.Now + " ");

                    // Example: for ticket 42 the message is the ErrorTicketFormat text for 42,
                    // then a colon, then the invalid-request code.
                    errorCode = string.Format(MwServerConstants.ErrorTicketFormat, ticketNumber) + ":" + errorCode;
                    responseParameter.MWMessage = errorCode;

                    //Communication Log to save exception message
                    if (currCommunicationLog > 0)
                    {
                        // The response, which now carries the ticket message, is serialized and
                        // encrypted before it is attached to the log row.
                        string requestParam = Security.RC5DataEncryption.EncryptData(Newtonsoft.Json.JsonConvert.SerializeObject(responseParameter));
                        Framework.Manager.LogManager.LogCommunicationMessageAsync(responseCommunication: null, internalResponse: requestParam,
                            requestLanguage: 0, fromContext: null, toContext: null, hostId: 0, remoteIp: null, operationId: null,
                        communicationLogId: currCommunicationLog, unmaskedResponseCommunication: null);
                    }
                }
            }
            // Runs after success, duplicates and failures alike, because it sits after the
            // try-catch.
            messageToBeLogged.AppendLine("-------------------------------------------" +
                                              "End of ExecuteWallet " + DateTime.Now);

            //Specific Log File of ExecuteWallet Only
            responseParameter.MessageToBeLogged = messageToBeLogged;
            LogManager.LogMessage(messageToBeLogged, nameof(ExecuteWallet<T, R>));
        }

        /// <summary>
        /// Check status with Merchant website
        /// </summary>
        public void CheckTxnStatus(QROrder qrOrder)
        {
            try
            {
                // Only the order's OrderId is sent, and the typed response is discarded, so the
                // job's only result is the request itself or an exception.
                CheckStatusReq checkStatusReq = new CheckStatusReq
                {
                    OrderKey = qrOrder.OrderId
                };

                SOLRANEX.HostsCommunicatorEngine.PayInterfaceCommunicator.Instance.SendRequest<CheckStatusRes>(checkStatusReq, Common.Constants.PayInterfaceCommunicatorServices.CheckStatus, RequestLanguage, true);
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                // Rethrown after logging, so Hangfire records the job as failed and can retry it.
                throw ex;
            }
        }

        /// <summary>
        /// Insert Refund Transaction Details
        /// </summary>
        /// <param name="requestParameter"></param>
        /// <param name="trxnId"></param>
        public void InsertRefundTransactionDetails(T requestParameter, long trxnId)
        {
            try
            {
                // RefundSource.Value throws when the source is null; Execute queues this job only
                // when a source is present. trxnId becomes OriginalTxnId of the details row. It is
                // the receiving transaction id, or the sender one for code 09.
                DBHelper.RefundTransactionDetailsDBHelper.SaveRefundTransactionDetails(new Common.DbPropertyLayer.RefundTransactionDetails
                {
                    OriginalTxnId = trxnId,
                    RefundReason = requestParameter.RefundReason,
                    RefundSource = requestParameter.RefundSource.Value,
                    RefundUserCreatorId = requestParameter.RefundUserCreatorId
                });
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Receiving-side notifications are always queued. The three sender helpers each act only
        /// for their own service code, so at most one of them queues anything.
        /// </summary>
        private void SendNotifications(T requestParameter, R responseParameter, TransactionTypes txnType)
        {
            //to terminal
            Notify(requestParameter, responseParameter, txnType);
            //to sender
            NotificationToSender_M2MSendReceive(requestParameter, txnType);
            SendNotificationToSender_DepositeSendReceive(requestParameter, txnType);
            SendNotificationToSender_M2MRefundSendReceive(requestParameter, txnType);
        }

        /// <summary>
        /// For code 09, the merchant callback goes out for the sender row.
        /// senderTransactionNotification is the record to update and senderTransaction supplies its
        /// original id. The push notification names the receiver.
        /// </summary>
        private void SendNotificationToSender_M2MRefundSendReceive(T requestParameter, TransactionTypes txnType)
        {
            if (requestParameter.ServiceCode == "09")
            {
                BackgroundJob.Enqueue(() => NotifyTransaction(requestParameter.FeeAmount, requestParameter.TipAmount, requestParameter.ReferenceNumber,
                    senderMerchant, senderTerminal, txnType.TransactionTypeId, requestParameter.PayerAccount, senderTransactionNotification, qrOrder != null ? qrOrder.MerchantReference : null, senderTransaction, null));

                BackgroundJob.Enqueue(() => NotificationToSender(requestParameter, txnType, requestParameter.ReceiverName, trxnId, senderTerminal, senderMerchant));
            }
        }

        /// <summary>
        /// Same as the code 09 helper, but for code 05, where the push notification carries the
        /// sender name.
        /// </summary>
        private void SendNotificationToSender_DepositeSendReceive(T requestParameter, TransactionTypes txnType)
        {
            if (requestParameter.ServiceCode == "05")
            {
                BackgroundJob.Enqueue(() => NotifyTransaction(requestParameter.FeeAmount, requestParameter.TipAmount, requestParameter.ReferenceNumber,
                    senderMerchant, senderTerminal, txnType.TransactionTypeId, requestParameter.PayerAccount, senderTransactionNotification, qrOrder != null ? qrOrder.MerchantReference : null, senderTransaction, null));

                BackgroundJob.Enqueue(() => NotificationToSender(requestParameter, txnType, requestParameter.SenderName, trxnId, senderTerminal, senderMerchant));
            }
        }

        /// <summary>
        /// Code 03 version of the sender helpers. The trailing null for the Hangfire context is
        /// replaced by Hangfire when the job runs.
        /// </summary>
        private void NotificationToSender_M2MSendReceive(T requestParameter, TransactionTypes txnType)
        {
            //M2M Send Receive (Wallet to Wallet) (T2)
            if (requestParameter.ServiceCode == "03")
            {
                BackgroundJob.Enqueue(() => NotifyTransaction(requestParameter.FeeAmount, requestParameter.TipAmount, requestParameter.ReferenceNumber,
                    senderMerchant, senderTerminal, txnType.TransactionTypeId, requestParameter.PayerAccount, senderTransactionNotification, qrOrder != null ? qrOrder.MerchantReference : null, senderTransaction, null));

                BackgroundJob.Enqueue(() => NotificationToSender(requestParameter, txnType, requestParameter.ReceiverName, trxnId, senderTerminal, senderMerchant));
            }

        }

        /// <summary>
        /// Background job that sends the sender-side push notification. The notification comes from
        /// the merchant when the terminal's wallet account is a parent account, and from the
        /// terminal otherwise.
        /// </summary>
        public void NotificationToSender(T requestParameter, TransactionTypes txnType, string senderName, long trxnId, Terminal terminal, Merchant merchant)
        {
            try
            {
                // WalletAccountId.Value throws when the terminal has no wallet account, and the
                // job then fails through the catch block.
                var walletAccount = DBHelper.WalletAccountDBHelper.GetWalletAccountById(terminal.WalletAccountId.Value);

                UserNotification notification = new UserNotification();
                notification.Date = DateTime.Now;
                notification.TransId = trxnId;
                if (walletAccount != null && walletAccount.IsParent)
                {
                    notification.From = Convert.ToString(merchant.MerchantId);
                    notification.FromName = merchant.MerchantName;
                }
                else
                {
                    notification.From = Convert.ToString(terminal.TerminalId);
                    notification.FromName = terminal.Name;
                }

                notification.To = requestParameter.ReceiverMobileNumber;
                notification.ToName = requestParameter.ReceiverName;
                decimal amount = 0;

                // A zero or negative amount shows as 0 even if a fee or tip is set. Otherwise
                // amount, fee and tip are summed and converted by ConvertFromPiaster with 2 as its
                // second argument.
                if (requestParameter.AmountTrxn > 0)
                    amount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.AmountTrxn + requestParameter.FeeAmount + requestParameter.TipAmount), 2);

                // Refund types use the TopUpRefund template and all other types use
                // CashOutAccepted; both receive the formatted amount and senderName. {0:N2} uses
                // the current culture, so 1234.5 prints as 1,234.50 where those separators apply.
                // FormatAmount then puts the currency first.
                notification.Message = string.Format(GetNotificationMessage(txnType.IsRefund ? NotificationMessagesEnum.TopUpRefund : NotificationMessagesEnum.CashOutAccepted, CUBELang.En), FormatAmount(string.Format("{0:N2}", amount), PWMSCommunicatorConstants.Currency), senderName);
                notification.MessageAr = string.Format(GetNotificationMessage(txnType.IsRefund ? NotificationMessagesEnum.TopUpRefund : NotificationMessagesEnum.CashOutAccepted, CUBELang.Ar), FormatAmount(string.Format("{0:N2}", amount), PWMSCommunicatorConstants.CurrencyAr), senderName);

                // Only the first profile that has a push token is used, for the merchant and for
                // the terminal. If either is absent, that side gets no push, but the notification
                // row is still saved.
                UserProfile toMerchantUserProfile = UserProfileDBHelper.GetMerchantUserProfiles(merchant.MerchantRefId)
                              .FirstOrDefault(x => x.FBToken != null); // Cheking if the merchant or terminal profile to notify with
                UserProfile toTerminalUserProfile = UserProfileDBHelper.GetTerminalUserProfiles(terminal.NodeId)
                              .FirstOrDefault(x => x.FBToken != null);
                notification.MerchantRefId = merchant.MerchantRefId;
                // The notification is saved before any push, so the saved record can be sent along
                // with it.
                var savedNotification = UserNotificationDBHelper.SaveNotification(notification);
                // A profile whose Lang is null or equal to the English name gets the English text.
                // Any other value gets the Arabic text and the Ar language.
                if (toMerchantUserProfile != null)
                {
                    Framework.Manager.PushNotificationManager.NotifyAsync(toMerchantUserProfile.FBToken, MapTransactionTypeToChannel(MessageTypeConstants.MT700),
                        toMerchantUserProfile.Lang != null && toMerchantUserProfile.Lang != CUBELang.En.ToString() ? notification.MessageAr : notification.Message,
                        savedNotification,
                        toMerchantUserProfile.Lang != null && toMerchantUserProfile.Lang != CUBELang.En.ToString() ? CUBELang.Ar : CUBELang.En,
                        Convert.ToString(trxnId),
                        null);
                }
                if (toTerminalUserProfile != null)
                {
                    Framework.Manager.PushNotificationManager.NotifyAsync(toTerminalUserProfile.FBToken, MapTransactionTypeToChannel(MessageTypeConstants.MT700),
                        toTerminalUserProfile.Lang != null && toTerminalUserProfile.Lang != CUBELang.En.ToString() ? notification.MessageAr : notification.Message,
                        savedNotification,
                        toTerminalUserProfile.Lang != null && toTerminalUserProfile.Lang != CUBELang.En.ToString() ? CUBELang.Ar : CUBELang.En,
                        Convert.ToString(trxnId),
                        null);
                }
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        private void Notify(T requestParameter, R responseParameter, TransactionTypes txnType)
        {
            BackgroundJob.Enqueue(() => NotifyTransaction(requestParameter.FeeAmount, requestParameter.TipAmount, requestParameter.ReferenceNumber,
                     merchant, terminal, txnType.TransactionTypeId, requestParameter.PayerAccount, transactionNotification, qrOrder != null ? qrOrder.MerchantReference : null, transaction, null));

            BackgroundJob.Enqueue(() => NotificationToReceiver(requestParameter, responseParameter, txnType, terminal, merchant));
        }

        /// <summary>
        /// Background job for the receiving-side push notification, keyed by the response's
        /// reference number. Unlike NotificationToSender, a terminal without a wallet account makes
        /// this method look up account 0 instead of throwing.
        /// </summary>
        public void NotificationToReceiver(T requestParameter, R responseParameter, TransactionTypes txnType, Terminal terminal, Merchant merchant)
        {
            try
            {
                var walletAccount = DBHelper.WalletAccountDBHelper.GetWalletAccountById(terminal.WalletAccountId.GetValueOrDefault());

                UserNotification notification = new UserNotification();
                notification.Date = DateTime.Now;
                notification.TransId = responseParameter.ReferenceNumber;

                decimal amount = 0;
                if (requestParameter.AmountTrxn > 0)
                    amount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.AmountTrxn + requestParameter.TipAmount + requestParameter.FeeAmount), 2);

                //if the transaction is topup or cashout
                if (txnType.TransactionTypeId == (int)TransactionTypeLookup.CashIn || txnType.TransactionTypeId == (int)TransactionTypeLookup.CashOut || txnType.TransactionTypeId == (int)TransactionTypeLookup.TopUp)
                {
                    // Cash-in, cash-out and top-up use templates that take the amount only. Top-up
                    // gets TopUpCompleted; otherwise a refund type gets CashedoutRefundCompleted
                    // and any other type gets CashedOutCompleted.
                    NotificationMessagesEnum msgKey = txnType.TransactionTypeId == (int)TransactionTypeLookup.TopUp ? NotificationMessagesEnum.TopUpCompleted : txnType.IsRefund ? NotificationMessagesEnum.CashedoutRefundCompleted : NotificationMessagesEnum.CashedOutCompleted;
                    notification.Message = string.Format(GetNotificationMessage(msgKey, CUBELang.En), FormatAmount(string.Format("{0:N2}", amount), PWMSCommunicatorConstants.Currency));
                    notification.MessageAr = string.Format(GetNotificationMessage(msgKey, CUBELang.Ar), FormatAmount(string.Format("{0:N2}", amount), PWMSCommunicatorConstants.CurrencyAr));
                }
                else
                {
                    // Other types also name the counterparty: the receiver for a refund, the
                    // sender for anything else.
                    NotificationMessagesEnum msgKey = txnType.IsRefund ? NotificationMessagesEnum.TopUpRefund : NotificationMessagesEnum.CashOutAccepted;
                    notification.Message = string.Format(GetNotificationMessage(msgKey, CUBELang.En), FormatAmount(string.Format("{0:N2}", amount), PWMSCommunicatorConstants.Currency), txnType.IsRefund ? requestParameter.ReceiverName : requestParameter.SenderName);
                    notification.MessageAr = string.Format(GetNotificationMessage(msgKey, CUBELang.Ar), FormatAmount(string.Format("{0:N2}", amount), PWMSCommunicatorConstants.CurrencyAr), txnType.IsRefund ? requestParameter.ReceiverName : requestParameter.SenderName);
                }


                UserProfile toMerchantUserProfile = UserProfileDBHelper.GetMerchantUserProfiles(merchant.MerchantRefId)
                              .FirstOrDefault(x => x.FBToken != null); // Cheking if the merchant or terminal profile to notify with
                UserProfile toTerminalUserProfile = UserProfileDBHelper.GetTerminalUserProfiles(terminal.NodeId)
                              .FirstOrDefault(x => x.FBToken != null);

                // Parent wallet accounts show the merchant as the local party, and other accounts
                // show the terminal. In both cases, cash types use CashTxnTerminalId for all four
                // fields. Refunds reverse the direction, so the message goes from the local party
                // to the receiver.
                if (walletAccount != null && walletAccount.IsParent)
                {
                    //Desposit or Withdrawal
                    if (txnType.TransactionTypeId == (int)TransactionTypeLookup.CashIn || txnType.TransactionTypeId == (int)TransactionTypeLookup.CashOut || txnType.TransactionTypeId == (int)TransactionTypeLookup.TopUp)
                    {
                        notification.To = requestParameter.CashTxnTerminalId;
                        notification.ToName = requestParameter.CashTxnTerminalId;
                        notification.From = requestParameter.CashTxnTerminalId;
                        notification.FromName = requestParameter.CashTxnTerminalId;
                    }
                    else
                    {
                        //P2P Send Receive
                        notification.To = txnType.IsRefund ? requestParameter.ReceiverMobileNumber : Convert.ToString(merchant.MerchantId);
                        notification.ToName = txnType.IsRefund ? requestParameter.ReceiverName : merchant.MerchantName;

                        notification.From = txnType.IsRefund ? Convert.ToString(merchant.MerchantId) : requestParameter.SenderMobileNumber;
                        notification.FromName = txnType.IsRefund ? merchant.MerchantName : requestParameter.SenderName;
                    }
                }
                else
                {
                    //Desposit or withdrawal
                    if (txnType.TransactionTypeId == (int)TransactionTypeLookup.CashIn || txnType.TransactionTypeId == (int)TransactionTypeLookup.CashOut || txnType.TransactionTypeId == (int)TransactionTypeLookup.TopUp)
                    {
                        notification.To = requestParameter.CashTxnTerminalId;
                        notification.ToName = requestParameter.CashTxnTerminalId;
                        notification.From = requestParameter.CashTxnTerminalId;
                        notification.FromName = requestParameter.CashTxnTerminalId;
                    }
                    else
                    {
                        //P2P Send Receive
                        notification.To = txnType.IsRefund ? requestParameter.ReceiverMobileNumber : Convert.ToString(terminal.TerminalId);
                        notification.ToName = txnType.IsRefund ? requestParameter.ReceiverName : terminal.Name;

                        notification.From = txnType.IsRefund ? Convert.ToString(terminal.TerminalId) : requestParameter.SenderMobileNumber;
                        notification.FromName = txnType.IsRefund ? terminal.Name : requestParameter.SenderName;
                    }
                }
                // MerchantRefId comes from the merchant passed in, so the row is filed under the
                // receiving merchant.
                notification.MerchantRefId = merchant.MerchantRefId;
                var savedNotification = UserNotificationDBHelper.SaveNotification(notification);
                if (toMerchantUserProfile != null)
                {
                    Framework.Manager.PushNotificationManager.NotifyAsync(toMerchantUserProfile.FBToken, MapTransactionTypeToChannel(MessageTypeConstants.MT700),
                        toMerchantUserProfile.Lang != null && toMerchantUserProfile.Lang != CUBELang.En.ToString() ? notification.MessageAr : notification.Message,
                        savedNotification, 
                        toMerchantUserProfile.Lang != null && toMerchantUserProfile.Lang != CUBELang.En.ToString() ? CUBELang.Ar : CUBELang.En,
                        responseParameter.ReferenceNumber.ToString(), null);
                }
                if (toTerminalUserProfile != null)
                {
                    Framework.Manager.PushNotificationManager.NotifyAsync(toTerminalUserProfile.FBToken, MapTransactionTypeToChannel(MessageTypeConstants.MT700),
                        toTerminalUserProfile.Lang != null && toTerminalUserProfile.Lang != CUBELang.En.ToString() ? notification.MessageAr : notification.Message,
                        savedNotification,
                        toTerminalUserProfile.Lang != null && toTerminalUserProfile.Lang != CUBELang.En.ToString() ? CUBELang.Ar : CUBELang.En,
                        responseParameter.ReferenceNumber.ToString(), null);
                }
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Settles one stored transaction against the merchant's shadow balance. It runs only when
        /// the row's response code numerically equals InternalTransactionResponseCodeEnum.Success,
        /// and StoreTransaction writes MiGSResponseCodes.Accepted into that field.
        /// </summary>
        public void ShadowBalanceSucess(Transaction transaction, Merchant currMerchant, int feeAmount, int tipAmount)
        {
            if (transaction.ResponseCode == Convert.ToInt32(InternalTransactionResponseCodeEnum.Success))
            {
                Framework.Core.ValidateShadowBalance validateShadowBalance = new Framework.Core.ValidateShadowBalance();
                Framework.Core.AMSService AMSService = new Framework.Core.AMSService();
                // The MDR value is read once and used both on the request and in the net
                // settlement calculation.
                decimal? MDRValue = AMSService.GetMDRValue(transaction.ID);
                // NetAmount comes from CalcNetSettlement. Its inputs are the stored amount, the
                // tip, the fee, the acquirer fees for this merchant, bank, type and currency, the
                // MDR value and the bank id (0 when none). The amount comes from the stored row;
                // fee and tip come from the caller.
                validateShadowBalance.ShadowBalanceSuccess(new ValidateShadowBalanceReq
                {
                    Transaction = transaction,
                    CurrentMerchant = currMerchant,
                    FeeAmount = Convert.ToString(feeAmount),
                    TxnAmount = transaction.Amount.GetValueOrDefault().ToString(),
                    TrxnId = transaction.ID,
                    NetAmount = Framework.Manager.TransactionManager.CalcNetSettlement(transaction.TxnTypeId, Convert.ToDecimal(transaction.Amount), Convert.ToDecimal(tipAmount),
                    Convert.ToDecimal(feeAmount), AMSService.GetAcquirerFees(Convert.ToDecimal(transaction.Amount), currMerchant.MerchantRefId, currMerchant.BankId, transaction.TxnTypeId, transaction.CurrencyId), MDRValue, currMerchant.BankId.GetValueOrDefault()),
                    MDRValue = MDRValue,
                    TerminalId = Convert.ToString(transaction.TerminalId),
                    TxnTypeId = transaction.TxnTypeId,
                    TipAmount = Convert.ToString(tipAmount),
                    CurrencyId = Convert.ToInt32(SOLRANEXConstants.EGPCurrencyCode)
                });
            }
        }

        /// <summary>
        /// Marks a pending user notification as paid. A null notification or one that is already
        /// paid is left alone with no database write, so a retried job does nothing more.
        /// </summary>
        public void UpdateNotificationStatus(UserNotification userNotification)
        {
            try
            {
                if (userNotification != null)
                {
                    if (!userNotification.IsPaid)
                    {
                        userNotification.IsPaid = true;
                        UserNotificationDBHelper.SaveNotification(userNotification);
                    }
                }
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Update Payment Order Status
        /// </summary>
        /// <param name="requestParameter"></param>
        public void UpdatePaymentOrderStatus(T requestParameter, Merchant merchant, Terminal terminal)
        {
            try
            {
            
                // Orders are confirmed only for requests with a PWMS transaction id. The QR order
                // is read again from the database instead of being taken from the qrOrder field.
                if (requestParameter.PWMSTxnId > 0)
                {
                    var qrOrder = SOLRANEX.DBHelper.QROrderDBHelper.GetQROrderByPWMSTxnId(requestParameter.PWMSTxnId);
                    if (qrOrder != null && !string.IsNullOrWhiteSpace(qrOrder.OrderId))
                    {
                        //Get Order by ID
                        long orderId;
                        // A numeric OrderId goes into the OrderId field and anything else goes
                        // into POID. For example, "1024" is sent as OrderId 1024 and "A-1024" as
                        // POID.
                        bool isNumeric = long.TryParse(qrOrder.OrderId, out orderId);
                        OrderDetailsInqExternalRes orderRes = null;
                        OrderDetailsInqExternalReq orderReq = new OrderDetailsInqExternalReq();
                        if (isNumeric)
                        {
                            orderReq.OrderId = orderId;
                        }
                        else
                        {
                            orderReq.POID = qrOrder.OrderId;
                        }

                        orderRes = SOLRANEX.HostsCommunicatorEngine.InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(orderReq, Common.Constants.InvoiceCloudCommunicatorServices.OrderDetails, RequestLanguage);

                        // Only a successful order lookup leads to confirmation. A failed or null
                        // reply ends the job without error.
                        if (orderRes != null && orderRes.Success)
                        {
                            var confirmPaymentOrderReq = new Common.Message.CubeMessages.PayLink.ConfirmPaymentOrderReq()
                            {
                                PaymentRefNumber = requestParameter.ReferenceNumber,
                                OrderId = qrOrder.OrderId,
                                BraroNiaTxnSource = Convert.ToString((int)Common.Constants.BraroNiaTxnSource.MerchantWallet)
                            };

                            confirmPaymentOrderReq.TerminalId = terminal.TerminalId.ToString();
                            confirmPaymentOrderReq.MerchantId = merchant.MerchantId.ToString();
                            // Local time in the 14-digit yyyyMMddHHmmss form.
                            confirmPaymentOrderReq.DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss");
                            PayLinkManagement.ConfirmPaymentOrderService confirmPaymentService = new PayLinkManagement.ConfirmPaymentOrderService()
                            {
                                AllowAnonymous = true
                            };
                            confirmPaymentService.ExecuteOperation(confirmPaymentOrderReq);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Puts the currency code first. For example, FormatAmount("1,234.50", code) gives the
        /// code, a space, then 1,234.50.
        /// </summary>
        protected string FormatAmount(string amount, string currencyCode)
        {
            string formattedAmount = string.Format("{0} {1}", currencyCode, amount);
            return formattedAmount;
        }

        /// <summary>
        /// Builds and saves one transaction row and returns it together with a shallow copy.
        /// Callers pass the receiving side first and, for codes 03, 05 and 09, the sender side
        /// second. It reads the qrOrder and bankId fields and may replace qrOrder with a newly
        /// created order, which the second call then sees.
        /// </summary>
        private Tuple<Transaction, Transaction> StoreTransaction(int amount, int feeAmount, int tipAmount, string mobileNumber, string reference, string senderName,
            Merchant merchant, Terminal terminal, TerminalMerchant terminalMerchant, int TxnTypeId, long communicationLogId, int PWMSTxnId, string SenderSchemeName,
            string originalTahweelTransactionId, List<Transaction> originalTransactions, string payerAccount, string orderID = null, string AdditionalDataField = null)
        {

            Transaction transaction = new Transaction();
            // The date comes from the bank's time zone helper. Fee rows and the business-exception
            // path use DateTime.Now instead.
            transaction.Date = GetDateTimeZone(bankId: merchant.BankId);
            transaction.Amount = amount;
            transaction.MerchantId = merchant.MerchantId;
            transaction.MerchantRefId = merchant.MerchantRefId;
            transaction.TerminalId = terminal.TerminalId;
            transaction.TerminalNodeId = terminal.NodeId;
            transaction.CurrencyId = Convert.ToInt32(SOLRANEXConstants.EGPCurrencyCode);
            // Every stored row starts as accepted, and ShadowBalanceSucess later compares this
            // code with its success value.
            transaction.ResponseCode = (int)Common.Constants.MiGSResponseCodes.Accepted;
            transaction.Mobile = mobileNumber;
            transaction.TxnTypeId = TxnTypeId;
            transaction.ExternalReceiptNo = reference;
            transaction.CardHolderName = senderName;
            transaction.TahweelSchemeName = SenderSchemeName;
            transaction.AggregatorId = merchant.AggregatorId;
            // FirstOrDefault returns null for a type id that is not cached, and the IsRefund reads
            // below would then throw.
            var transactionType = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == TxnTypeId).FirstOrDefault();

            // For All Cashout and topup transactions, it should be linked with OriginalTransactionID to fetch payer's card details for PRP or POSP
            if (!string.IsNullOrWhiteSpace(originalTahweelTransactionId))
            {
                // Linking happens only when the request names an original reference and rows were
                // found for it.
                if (originalTransactions != null && originalTransactions.Any())
                {
                    if (transactionType.IsRefund)
                    {
                        // Each original row is checked, and when several match, the last matching
                        // row becomes OriginalTxnId. A match means an M2M receive row for an M2M
                        // refund send, a payment row for a payment refund, or any row for a plain
                        // refund.
                        foreach (var txn in originalTransactions)
                        {
                            //check filter from_type
                            int from_type = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == txn.TxnTypeId).FirstOrDefault().TransactionTypeId;

                            if ((from_type == (int)TransactionTypeLookup.M2MReceive && transactionType.TransactionTypeId == (int)TransactionTypeLookup.M2MRefundSend)
                                    || (from_type == (int)TransactionTypeLookup.Payment && transactionType.TransactionTypeId == (int)TransactionTypeLookup.PaymentRefund)
                                    || transactionType.TransactionTypeId == (int)TransactionTypeLookup.Refund)
                            {
                                transaction.OriginalTxnId = txn.ID;
                            }
                            //if cashin or topup refund
                            if (TxnTypeId != (int)TransactionTypeLookup.PaymentRefund && TxnTypeId != (int)TransactionTypeLookup.Refund)
                            {
                                // Refund types other than payment refund and plain refund mark
                                // every original row refunded at once, including rows that did not
                                // match. Payment refunds and plain refunds leave the marking to
                                // the total check in Execute.
                                txn.IsRefunded = true;
                                TransactionDBHelper.SaveTransaction(txn);
                            }
                        }
                    }
                    else if(transactionType.TransactionTypeId == (int)TransactionTypeLookup.TopUp)
                    {
                        // A top-up links to the first original row.
                        transaction.OriginalTxnId = originalTransactions.First().ID;
                    }
                }
            }

            //a refund is stored only with its original (an M2M refund's receive leg is not linked, but needs one too)
            if (transactionType.IsRefund && transaction.OriginalTxnId == null
                && (TxnTypeId != (int)TransactionTypeLookup.M2MRefundReceive || originalTransactions == null || !originalTransactions.Any()))
            {
                // Example: a payment refund whose originals are all M2M receive rows stays
                // unlinked and is refused. An M2M refund receive with at least one original row
                // passes even when unlinked.
                throw new SOLRANEXBusinessException(MwServerConstants.TransactionError);
            }

            // When a QR order is known, including one created by the first call, its id and
            // MerchantReference are copied onto the row.
            if (qrOrder != null)
            {
                transaction.OrderId = Convert.ToString(qrOrder.Id);
                transaction.URN = qrOrder.MerchantReference; //newly FullOrderId is saved in MerchantReference column
            }
            if (terminalMerchant != null)
                transaction.MerchantBranchId = terminalMerchant.MerchantBranchId;

            // The saved id is written back to the row, so the fee jobs, the QR order and the
            // callers all use it.
            transaction.ID = TransactionDBHelper.SaveTransaction(transaction);

            //Save FeeAmount for this transaction separately in TransactionFee table
            if (feeAmount > 0)
            {
                // Fee and tip are written to separate rows by background jobs. A zero amount
                // writes no row.
                BackgroundJob.Enqueue(() => this.InsertTransactionFee(feeAmount, transaction.ID, TransactionFeeType.SellerCommission));
            }

            //Save TipAmount for this transaction separately in TransactionFee table
            if (tipAmount > 0)
            {
                BackgroundJob.Enqueue(() => this.InsertTransactionFee(tipAmount, transaction.ID, TransactionFeeType.TipAmount));
            }

            string urn = string.Empty;
            // QR order handling runs only when the request carried an order id or a PWMS
            // transaction id; the sender-side calls pass neither.
            if (!string.IsNullOrEmpty(orderID) || PWMSTxnId > 0)
            {
                if (qrOrder != null)
                {
                    // An existing order is linked to this transaction. A non-blank
                    // AdditionalDataField from the request replaces the order's own value,
                    // untrimmed.
                    urn = qrOrder.MerchantReference;
                    qrOrder.TransactionId = transaction.ID;
                    if (!string.IsNullOrWhiteSpace(AdditionalDataField))
                        qrOrder.AdditionalDataField = AdditionalDataField;

                    SOLRANEX.DBHelper.QROrderDBHelper.SaveQROrder(qrOrder);
                }
                else if (qrOrder == null && !string.IsNullOrWhiteSpace(AdditionalDataField))
                {
                    // Validity stays 0 unless the bank enables it and the minutes setting parses
                    // as a number. For example, "30" stores 30 and "abc" stores 0.
                    long validity = 0;
                    bool isValidityEnabled = Framework.Manager.SysConfigurationManager.GetConfParamBool(ConfParameterConstants.IsValidityEnabled, bankId);
                    if(isValidityEnabled)
                    {
                        if(validity == 0)
                        {
                            string validityVal = Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TransactionValidityMinutes, bankId);
                            long.TryParse(validityVal, out validity);
                        }
                    }


                    // A new order is created only when there is additional data. Leading '#'
                    // characters are removed, so "##AB1" is stored as "AB1". The new order is
                    // marked with the Csharp source, and its new id is kept on the field.
                    qrOrder = new QROrder()
                    {
                        TransactionId = transaction.ID,
                        AdditionalDataField = AdditionalDataField.TrimStart('#'),
                        PWMSTxnId = PWMSTxnId,
                        Validity = validity,
                        MerchantRefId = transaction.MerchantRefId,
                        TerminalNodeId = transaction.TerminalNodeId,
                        OrderSource = (int?)OrderSources.Csharp
                    };
                    
                    qrOrder.Id = SOLRANEX.DBHelper.QROrderDBHelper.SaveQROrder(qrOrder);
                    
                }
            }

            // The copy is the object the merchant callback job later edits and saves. At this
            // point both objects hold the same values.
            Transaction transactionNotificationChange = (Transaction)transaction.Shallowcopy();//to avoid referenced

            return new Tuple<Transaction, Transaction>(transaction, transactionNotificationChange);
        }

        /// <summary>
        /// Background job that writes one fee row of the given type. The date is when the job runs,
        /// not when the transaction was stored.
        /// </summary>
        public void InsertTransactionFee(int amount, long id, TransactionFeeType feeType)
        {
            try
            {
                TransactionFee transactionFee = new TransactionFee()
                {
                    Amount = amount,
                    Date = DateTime.Now,
                    FeeType = (int)feeType,
                    TransactionId = id
                };
                TransactionFeeDBHelper.SaveTransactionFee(transactionFee);
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Background job that calls the merchant's notify URL and the aggregator's notify URL when
        /// they are configured. It records the outcome on notificationTxn and then sends the bank
        /// email. Each target's state starts as NoNotifyUrl and becomes Pending once its call is
        /// attempted.
        /// </summary>
        public void NotifyTransaction(int feeAmount, int tipAmount, string reference, Merchant merchant, Terminal terminal,
             int TxnTypeId, string payerAccount, Transaction notificationTxn, string merchantReference, Transaction transaction, Hangfire.Server.PerformContext context)
        {
            int resFlag = (int)ReportedState.NoNotifyUrl, resFlag2 = (int)ReportedState.NoNotifyUrl;
            //Get notification configuration for integration response
            Framework.Core.FetchMerchantChannel fetchMerchantChannel = new Framework.Core.FetchMerchantChannel();
            // The channel is fetched fresh when the job runs, so URL and key changes made after
            // queuing take effect.
            Common.Message.Framework.core.FetchMerchantChannelRes merchantChannel = fetchMerchantChannel.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq
            {
                Merchant = merchant
            });

            // When both URLs are blank, nothing is called and Reported is not saved, but the bank
            // email still goes out.
            bool isNotifyBoth = (!string.IsNullOrWhiteSpace(merchantChannel.NotifyURL) || !string.IsNullOrWhiteSpace(merchantChannel.AggNotifyURL));

            if (isNotifyBoth)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(merchantChannel.NotifyURL))
                    {
                        resFlag = (int)ReportedState.Pending;
                        //Notification URL exists
                        string secretKey = string.Empty;
                        // A blank channel key falls back to the shared terminal key constant.
                        if (!string.IsNullOrWhiteSpace(merchantChannel.NotifySecretKey))
                        {
                            //Decrypt the secret key of the channel
                            secretKey = Security.RC4DataEncryption.DecryptData(merchantChannel.NotifySecretKey);
                        }
                        else
                        {
                            //Use the terminal secret key
                            secretKey = MwServerConstants.TerminalSecretKey;
                        }
                        // MerchantId and TerminalId are floored before they become text, so any
                        // fractional part is dropped. Amount comes from the stored row, while tip
                        // and fee come from the job arguments.
                        NotifyPaymentReq notifyPaymentReq = new NotifyPaymentReq
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = notificationTxn.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            TxnType = (TransactionTypeLookup)TxnTypeId,
                            Message = "Approved",
                            PaidThrough = TransactionChannel.Web.ToString(),
                            SystemReference = notificationTxn.ID.ToString(),
                            NetworkReference = reference.ToString(),
                            MerchantReference = merchantReference,
                            Amount = notificationTxn.Amount.ToString(),
                            Tip = tipAmount.ToString(),
                            AdditionalFees = feeAmount.ToString(),
                            Currency = notificationTxn.CurrencyId.ToString(),
                            PayerAccount = payerAccount,
                            PayerName = notificationTxn.CardHolderName,
                            ActionCode = MiGSConstants.SuccessActionCode,
                            SID = terminal.SID,
                            Token = terminal.Token,
                            Status = "Success",
                        };


                        // Empty string when the transaction has no original.
                        notifyPaymentReq.OriginalTxnId = transaction.OriginalTxnId == null ? string.Empty : transaction.OriginalTxnId.ToString();

                        // The merchant's return value replaces Pending as this target's state.
                        resFlag = Framework.Core.SendNotificationToMerchant.Notifiy(notifyPaymentReq, merchantChannel.NotifyURL
                                                                     , secretKey, merchant.MerchantRefId, terminal.NodeId);
                    }

                    if (!string.IsNullOrWhiteSpace(merchantChannel.AggNotifyURL))
                    {
                        resFlag2 = (int)ReportedState.Pending;
                        // Start of Aggregator Notification 
                        //Notification URL exists
                        merchantChannel.NotifyURL = merchantChannel.AggNotifyURL;
                        // The aggregator URL and key are copied over the merchant's on this local
                        // channel object, so the same steps below serve the aggregator.
                        merchantChannel.NotifySecretKey = merchantChannel.AggNotifySecretKey;

                        string secretKey = string.Empty;
                        if (!string.IsNullOrWhiteSpace(merchantChannel.NotifySecretKey))
                        {
                            //Decrypt the secret key of the channel
                            secretKey = Security.RC4DataEncryption.DecryptData(merchantChannel.NotifySecretKey);
                        }
                        else
                        {
                            //Use the terminal secret key
                            secretKey = MwServerConstants.TerminalSecretKey;
                        }
                        NotifyPaymentReq notifyPaymentReq = new NotifyPaymentReq
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = notificationTxn.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            TxnType = (TransactionTypeLookup)TxnTypeId,
                            Message = "Approved",
                            PaidThrough = TransactionChannel.Web.ToString(),
                            SystemReference = notificationTxn.ID.ToString(),
                            NetworkReference = reference.ToString(),
                            MerchantReference = merchantReference,
                            Amount = notificationTxn.Amount.ToString(),
                            Tip = tipAmount.ToString(),
                            AdditionalFees = feeAmount.ToString(),
                            Currency = notificationTxn.CurrencyId.ToString(),
                            PayerAccount = payerAccount,
                            PayerName = notificationTxn.CardHolderName,
                            ActionCode = MiGSConstants.SuccessActionCode,
                            SID = terminal.SID,
                            Token = terminal.Token,
                            Status = "Success",
                        };


                        notifyPaymentReq.OriginalTxnId = transaction.OriginalTxnId == null ? string.Empty : transaction.OriginalTxnId.ToString();

                        resFlag2 = Framework.Core.SendNotificationToMerchant.Notifiy(notifyPaymentReq, merchantChannel.NotifyURL
                                                                     , secretKey, merchant.MerchantRefId, terminal.NodeId);
                        // End of Aggregator Notification
                    }

                    // The larger of the two numeric states is kept; for example, states 1 and 3
                    // store 3. It is saved on the notification copy, not on transaction.
                    notificationTxn.Reported = resFlag >= resFlag2 ? resFlag : resFlag2;
                    TransactionDBHelper.SaveTransaction(notificationTxn);
                }
                catch (Exception ex)
                {
                    // Hangfire fills the context when it runs the job. The transaction is marked
                    // Failed only on the attempt whose RetryCount parameter is 10. The rethrow
                    // lets the earlier attempts be retried.
                    if (context.GetJobParameter<int>("RetryCount") == 10)
                    {
                        //Update Reported when retry attempts is exceeded to max number
                        TransactionDBHelper.UpdateTransactionReportedState(transaction.ID, (int)ReportedState.Failed);
                    }
                    Framework.Manager.LogManager.LogException(ex);
                    throw ex;
                }
            }

            //Send email notification to bank
            SendTransactionBankNotification(merchant, terminal, transaction?.Amount.GetValueOrDefault().ToString(), transaction?.ExternalReceiptNo, Common.Constants.BankNotificationManagementConstants.Sale);
        }

        /// <summary>
        /// Records a rejected business case as its own row, with the BusinessException code and the
        /// request's reference number in ExtraInformation. Nothing is settled or notified, and
        /// Execute ignores the returned id.
        /// </summary>
        private long StoreBussinessExceptionTransaction(int amount, Merchant merchant, Terminal terminal, int TxnTypeId, string exception)
        {
            long result = 0;
            Transaction transaction = new Transaction();
            transaction.Date = DateTime.Now;
            transaction.Amount = amount;
            transaction.MerchantId = merchant.MerchantId;
            transaction.MerchantRefId = merchant.MerchantRefId;
            transaction.TerminalId = terminal.TerminalId;
            transaction.TerminalNodeId = terminal.NodeId;
            transaction.CurrencyId = Convert.ToInt32(SOLRANEXConstants.EGPCurrencyCode);
            transaction.TxnTypeId = TxnTypeId;
            transaction.AggregatorId = merchant.AggregatorId;
            transaction.ResponseCode = Convert.ToInt32(InternalTransactionResponseCodeEnum.BusinessException);
            transaction.ExtraInformation = exception;
            // Takes the branch from the first terminal-merchant link of the node, without
            // filtering by merchant.
            var terMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId).FirstOrDefault();
            if (terMerchant != null)
                transaction.MerchantBranchId = terMerchant.MerchantBranchId;

            result = transaction.ID = TransactionDBHelper.SaveTransaction(transaction);

            return result;
        }

        /// <summary>
        /// Collects every missing field before failing, so one error lists all of them. Example: a
        /// zero terminal id and a blank service code build a leading comma followed by the two
        /// field names, and trimming leaves the two names joined by a comma.
        /// </summary>
        private bool ValidateRequiredFields(T transaction)
        {
            try
            {
                string errorFields = string.Empty;
                if (transaction.CardAcceptorIDcode <= 0)
                {
                    errorFields = errorFields + "," + MwServerConstants.CardAcceptorIDcode;
                }
                if (transaction.CardAcceptorTerminalID <= 0)
                {
                    errorFields = errorFields + "," + MwServerConstants.CardAcceptorTerminalID;
                }
                if (String.IsNullOrWhiteSpace(transaction.DateTimeLocalTrxn))
                {
                    errorFields = errorFields + "," + MwServerConstants.DateTimeLocalTrxn;
                }

                if (String.IsNullOrWhiteSpace(transaction.ServiceCode))
                {
                    errorFields = errorFields + "," + MwServerConstants.ServiceCode;
                }
                else
                {
                    //Wallet to wallet fields validation
                    if (transaction.ServiceCode == "03" || transaction.ServiceCode == "05")
                    {
                        // For codes 03 and 05 the sender ids are also required, and they are
                        // reported under the card acceptor field names. Code 09 loads sender
                        // records too, but its sender ids are not checked here.
                        if (transaction.SenderIDcode <= 0)
                        {
                            errorFields = errorFields + "," + MwServerConstants.CardAcceptorIDcode;
                        }
                        if (transaction.SenderTerminalID <= 0)
                        {
                            errorFields = errorFields + "," + MwServerConstants.CardAcceptorTerminalID;
                        }
                    }
                }

                // SecureHash is required only while the hash check is enabled.
                if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                {
                    if (string.IsNullOrWhiteSpace(transaction.SecureHash))
                    {
                        errorFields = errorFields + "," + MwServerConstants.SecureHash;
                    }
                }

                if (!String.IsNullOrWhiteSpace(errorFields))
                {
                    errorFields = errorFields.Trim(',');
                    throw new SOLRANEXSystemException(String.Format(MwServerConstants.RequestFieldsRequiredError, errorFields));
                }

                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other checks, this one logs the exception itself; validationEx keeps
                // it for Execute.
                this.validationEx = ex;
                Framework.Manager.LogManager.LogException(ex);
                return false;
            }
        }
        /// <summary>
        /// Recomputes the request hash. Every listed field goes into a dictionary, ComposeData
        /// sorts the entries and joins the non-blank ones, and the result is hashed with
        /// PWMSSecretKey.
        /// </summary>
        private bool ValidateRequestSecureHash(T transaction)
        {
            Dictionary<string, string> requestParams;
            string dataToHash = string.Empty;
            string generatedHash;
            try
            {
                requestParams = new Dictionary<string, string>();
                requestParams.Add(MwServerConstants.AmountTrxn, transaction.AmountTrxn.ToString());
                // Decimal ids use format "0", so 12345.00 becomes "12345".
                requestParams.Add(MwServerConstants.CardAcceptorTerminalID, transaction.CardAcceptorTerminalID.ToString("0"));
                requestParams.Add(MwServerConstants.CardAcceptorIDcode, transaction.CardAcceptorIDcode.ToString("0"));
                requestParams.Add(MwServerConstants.DateTimeLocalTrxn, transaction.DateTimeLocalTrxn);
                requestParams.Add(nameof(transaction.SenderIDcode), transaction.SenderIDcode.ToString("0"));
                requestParams.Add(nameof(transaction.SenderTerminalID), transaction.SenderTerminalID.ToString("0"));
                requestParams.Add(MwServerConstants.ServiceCode, transaction.ServiceCode);
                requestParams.Add(nameof(transaction.ReferenceNumber), transaction.ReferenceNumber);
                requestParams.Add(nameof(transaction.FeeAmount), transaction.FeeAmount.ToString());
                requestParams.Add(nameof(transaction.TipAmount), transaction.TipAmount.ToString());
                requestParams.Add(MwServerConstants.TransactionId, transaction.PWMSTxnId.ToString());
                requestParams.Add(nameof(transaction.OrderId), transaction.OrderId);
                requestParams.Add(nameof(transaction.AdditionalDataField), transaction.AdditionalDataField);
                // Booleans enter as True or False. Zero amounts enter as "0", which is not blank,
                // so they are always included.
                requestParams.Add(nameof(transaction.IsLogForBusinessExp), transaction.IsLogForBusinessExp.ToString());
                requestParams.Add(nameof(transaction.OriginalTahweelTransactionId), transaction.OriginalTahweelTransactionId);
                requestParams.Add(nameof(transaction.TahweelSchemeName), transaction.TahweelSchemeName);
                requestParams.Add(nameof(transaction.PayerAccount), transaction.PayerAccount);
                requestParams.Add(nameof(transaction.SenderMobileNumber), transaction.SenderMobileNumber);
                requestParams.Add(nameof(transaction.SenderName), transaction.SenderName);
                requestParams.Add(nameof(transaction.ReceiverMobileNumber), transaction.ReceiverMobileNumber);
                requestParams.Add(nameof(transaction.ReceiverName), transaction.ReceiverName);
                requestParams.Add(nameof(transaction.CashTxnTerminalId), transaction.CashTxnTerminalId);
                // A null RefundSource becomes an empty string and is then left out of the hashed
                // text.
                requestParams.Add(nameof(transaction.RefundSource), Convert.ToString(transaction.RefundSource));
                requestParams.Add(nameof(transaction.RefundReason), transaction.RefundReason);
                requestParams.Add(nameof(transaction.RefundUserCreatorId), transaction.RefundUserCreatorId);

                dataToHash = this.ComposeData(requestParams);
                generatedHash = string.Empty;
                try
                {
                    //Generate the hash on the composed data
                    generatedHash = SOLRANEX.Security.SecureHash.GenerateSecureHash(dataToHash, MwServerConstants.PWMSSecretKey);
                }
                catch (Exception ex)
                {
                    Framework.Manager.LogManager.LogException(ex);
                    // An exception thrown during hashing is logged and replaced by the generic
                    // hash error.
                    throw new SOLRANEXSystemException(MwServerConstants.SecureHashError);
                }

                // A plain string comparison, so case and every character count. Any field changed
                // after the sender hashed it, or a composition built differently on the sender's
                // side, fails here as an invalid request.
                if (transaction.SecureHash != generatedHash)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
                }

                return true;
            }
            catch (Exception ex)
            {
                this.validationEx = ex;
                // Failures here are added to the base class's exception details instead of being
                // logged directly.
                base.ListExceptionDetails.Add(new Framework.Core.ExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// Sorts the parameters by key and joins the non-blank ones as key=value pairs separated by
        /// '&amp;'. Example: {B:"2", A:"1", C:""} gives "A=1&amp;B=2". A null dictionary gives an
        /// empty string.
        /// </summary>
        private string ComposeData(Dictionary<string, string> requestParameters)
        {
            string compositeString = string.Empty;
            if (requestParameters != null)
            {
                compositeString = string.Empty;
                //Sort the dictionary by the key
                requestParameters = requestParameters.OrderBy<KeyValuePair<string, string>, string>(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);

                foreach (KeyValuePair<string, string> item in requestParameters)
                {
                    if (item.Value != null && !string.IsNullOrWhiteSpace(item.Value))
                    {
                        compositeString += string.Format("{0}={1}&", item.Key, item.Value);
                    }
                }
                // Removes the trailing '&' left by the last pair.
                compositeString = compositeString.Trim('&');
            }
            return compositeString;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="bankId">
        /// this is the merchant Bank Id, any error in determining the Bank Id for the merchant
        /// is an error and the transaction will not continue
        /// </param>
        /// <returns></returns>
        private bool ValidateTerminalWithMerchant(T transaction, out long? bankId)
        {
            // bankId stays null on every failure path and is set only after the merchant's bank
            // and wallet checks pass.
            bankId = null;
            try
            {
                decimal liveTerminalId = transaction.CardAcceptorTerminalID;
                decimal liveMerchantId = transaction.CardAcceptorIDcode;

                // The request's card acceptor id selects the merchant. The channel is fetched for
                // this merchant before any replacement below, and its WalletAccountId decides the
                // wallet check.
                merchant = DBHelper.MerchantDBHelper.GetMerchantByMerchantId(liveMerchantId);

                //Merchant Not valid
                if (merchant == null)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotExistsError);
                }

                Framework.Core.FetchMerchantChannel fetchMerchantChannel = new Framework.Core.FetchMerchantChannel();
                merchantChannel = fetchMerchantChannel.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq
                {
                    Merchant = merchant
                });

                // The terminal is found by the card acceptor terminal id. If none is found,
                // validation stops before the link check.
                terminal = DBHelper.TerminalDBHelper.GetTerminalByTerminalId(liveTerminalId);

                //Terminal Not valid
                if (terminal == null)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.TerminalNotExistsError);
                }

                // The terminal must be linked to a merchant. If the link names another merchant,
                // that merchant replaces the one from the request, and its bank is the one
                // checked.
                merchantTerminal = DBHelper.TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId, merchant.MerchantRefId);

                if (merchantTerminal == null)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.TerminalNotMerchant);
                }

                if (merchant.MerchantRefId != merchantTerminal.MerchantRefId)
                {
                    merchant = DBHelper.MerchantDBHelper.GetMerchant(merchantTerminal.MerchantRefId);

                    //Merchant Not valid
                    if (merchant == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotExistsError);
                    }
                }

                // A merchant without a bank, or a channel without a wallet account, stops the
                // request.
                if (merchant.BankId == null)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.InvalidMerchantBank);
                }

                if (merchantChannel.WalletAccountId == null)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotWallet);
                }

                bankId = merchant.BankId;

                // Codes 03, 05 and 09 repeat the same lookups and checks for the sender ids,
                // filling the sender fields and the sender link.
                if (transaction.ServiceCode == "03" || transaction.ServiceCode == "05"
                    || transaction.ServiceCode == "09")
                {
                    senderMerchant = DBHelper.MerchantDBHelper.GetMerchantByMerchantId(transaction.SenderIDcode);
                    //Merchant Not valid
                    if (senderMerchant == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotExistsError);
                    }

                    Framework.Core.FetchMerchantChannel fetchSenderMerchantChannel = new Framework.Core.FetchMerchantChannel();
                    Common.Message.Framework.core.FetchMerchantChannelRes senderMerchantChannel = fetchSenderMerchantChannel.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq
                    {
                        Merchant = senderMerchant
                    });

                    senderTerminal = DBHelper.TerminalDBHelper.GetTerminalByTerminalId(transaction.SenderTerminalID);

                    //Terminal Not valid
                    if (senderTerminal == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.TerminalNotExistsError);
                    }

                    senderMerchantTerminal = DBHelper.TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(senderTerminal.NodeId, senderMerchant.MerchantRefId);

                    if (senderMerchantTerminal == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.TerminalNotMerchant);
                    }

                    // Same replacement rule as on the receiving side: the sender link's merchant
                    // wins.
                    if (senderMerchant.MerchantRefId != senderMerchantTerminal.MerchantRefId)
                    {
                        senderMerchant = DBHelper.MerchantDBHelper.GetMerchant(senderMerchantTerminal.MerchantRefId);

                        //Merchant Not valid
                        if (senderMerchant == null)
                        {
                            throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotExistsError);
                        }
                    }

                    if (senderMerchant.BankId == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.InvalidMerchantBank);
                    }

                    if (senderMerchantChannel.WalletAccountId == null)
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.MerchantNotWallet);
                    }
                }


                // Reaching this line means every record Execute needs has been loaded.
                return true;
            }
            catch (Exception ex)
            {
                this.validationEx = ex;
                base.ListExceptionDetails.Add(new Framework.Core.ExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// Maps a message type to a push channel number; zero or unknown types give 0. Every caller
        /// in this class passes MT700, which maps to 2.
        /// </summary>
        private int MapTransactionTypeToChannel(int typeId)
        {
            int result = 0;

            if (typeId > 0)
            {
                if (typeId == MessageTypeConstants.MT200)
                {
                    result = 1;
                }

                else if (typeId == MessageTypeConstants.MT700)
                {
                    result = 2;
                }
                else if (typeId == MessageTypeConstants.MT600)
                {
                    result = 3;
                }
                else if (typeId == MessageTypeConstants.MT220)
                {
                    result = 6;
                }
            }

            return result;
        }
    }
    /// <summary>
    /// Closed form over the base wallet request and response types.
    /// </summary>
    public class ExecuteWallet : ExecuteWallet<WalletTrxnReq, WalletTrxnRes>
    {
    }
}
