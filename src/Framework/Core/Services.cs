/*
 * Holds the services around a merchant's payments. FetchMerchantChannel is a cube that copies the
 * merchant's wallet and presentment flag and looks up its own and its aggregator's notification
 * channels. ValidateShadowBalance checks an amount against the merchant's shadow balance for the
 * currency without saving. ShadowBalanceSuccess later records the AMS row and moves the balance;
 * both use the transaction types in CacheManager to tell debits from credits. AMSService derives
 * the MDR fee from the merchant's percentage, and SendNotificationToMerchant signs a payment
 * notification with a secret key and posts it as JSON.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.BalanceManagement;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Framework.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;

namespace Framework.Core
{
    /// <summary>The merchant's wallet, presentment flag and notification channels (its own and its aggregator's).</summary>
    public class FetchMerchantChannel : CubeOperationBase<FetchMerchantChannelReq, FetchMerchantChannelRes>
    {
        public override CommunicationLog FillCommunicationLogObj(FetchMerchantChannelReq request)
        {
            return new CommunicationLog { MerchantRefId = request.Merchant?.MerchantRefId };
        }

        /// <summary>
        /// No checks: the caller must supply a Merchant, as Execute reads it directly.
        /// </summary>
        protected override void ValidateRequest(FetchMerchantChannelReq requestParameter)
        {
        }

        protected override void Execute(FetchMerchantChannelReq requestParameter, FetchMerchantChannelRes responseParameter)
        {
            Merchant merchant = requestParameter.Merchant;
            responseParameter.WalletAccountId = merchant.WalletAccountId;
            responseParameter.IsPresentment = merchant.IsPresentment;
            // A merchant without a channel gets a null URL and key rather than an error.
            MerchantChannel channel = MerchantDBHelper.GetMerchantChannel(merchant.MerchantRefId);
            responseParameter.NotifyURL = channel?.NotifyURL;
            responseParameter.NotifySecretKey = channel?.NotifySecretKey;
            // The aggregator's id goes where a MerchantRefId goes, so aggregators' channels are
            // keyed like merchants' channels.
            MerchantChannel aggregatorChannel = merchant.AggregatorId.HasValue ? MerchantDBHelper.GetMerchantChannel(merchant.AggregatorId.Value) : null;
            responseParameter.AggNotifyURL = aggregatorChannel?.NotifyURL;
            responseParameter.AggNotifySecretKey = aggregatorChannel?.NotifySecretKey;
        }
    }

    /// <summary>Checks and moves a merchant's shadow balance (piasters; a limit of 0 is no limit). A check never writes.</summary>
    public class ValidateShadowBalance
    {
        /// <summary>Fails when the merchant has no shadow balance.</summary>
        public ValidateShadowBalanceRes ShadowBalanceFail(ValidateShadowBalanceReq request)
        {
            // Passes false for requireBalance, so unlike the default check, a credit type is
            // tested against the balance limit and not against the balance.
            return ShadowBalanceCheckLimit(request, true, false);
        }

        /// <param name="failOnNotFound">fail when the merchant has no shadow balance, else pass</param>
        /// <param name="requireBalance">the balance must cover the amount, whatever the transaction type</param>
        public ValidateShadowBalanceRes ShadowBalanceCheckLimit(ValidateShadowBalanceReq request, bool failOnNotFound = true, bool requireBalance = true)
        {
            var response = new ValidateShadowBalanceRes();
            using var db = new SOLRANEXDbContext();
            // The context is disposed without SaveChanges, so this method writes nothing.
            ShadowBalance balance = Find(db, request);
            if (balance == null)
            {
                response.Success = !failOnNotFound;
                response.ErrorMessage = failOnNotFound ? "Merchant has no shadow balance" : null;
                return response;
            }
            response.IsShadowUpdated = true;
            // Parsed in the invariant culture; null or non-numeric text throws before any result
            // is set.
            decimal amount = decimal.Parse(request.TxnAmount, CultureInfo.InvariantCulture);
            // With requireBalance true every type counts as a debit here, so with Balance 5000 an
            // amount of 6000 fails even for a credit type.
            bool isDebit = requireBalance || IsDebit(request.TxnTypeId);
            // Checks run in order and only the first failure is reported: transaction limit, then
            // coverage for debits, then the balance limit for credits. With Balance 5000,
            // TransactionLimit 10000 and a debit of 6000, the limit passes and 6000 > 5000 fails
            // with the coverage message.
            if (balance.TransactionLimit > 0 && amount > balance.TransactionLimit)
            {
                response.TransactionLimitStatus = 1;
                response.ErrorMessage = "Amount is over the transaction limit";
            }
            else if (isDebit && amount > balance.Balance)
            {
                response.ErrorMessage = "Shadow balance does not cover the amount";
            }
            else if (!isDebit && balance.BalanceLimit > 0 && balance.Balance + amount > balance.BalanceLimit)
            {
                // Credit example: Balance 5000, BalanceLimit 8000 and amount 4000 give 9000 >
                // 8000, a failure; a BalanceLimit of 0 skips this test.
                response.ErrorMessage = "Amount takes the shadow balance past its limit";
            }
            // Success is only the absence of an error message, so every failing branch must set
            // one.
            response.Success = response.ErrorMessage == null;
            return response;
        }

        /// <summary>Moves the balance by the net amount and stores the AMS row, once per transaction.</summary>
        public void ShadowBalanceSuccess(ValidateShadowBalanceReq request)
        {
            using var db = new SOLRANEXDbContext();
            // An existing AMS row for the transaction makes a repeated call do nothing, so the
            // balance moves only once per TrxnId.
            if (db.AMSTransaction.Any(x => x.TxnId == request.TrxnId))
            {
                return;
            }
            // ConsumerAmount adds amount, fee and tip, e.g. 10000 + 200 + 100 = 10300; all three
            // strings must parse.
            db.AMSTransaction.Add(new AMSTransaction
            {
                TxnId = request.TrxnId, MerchantRefId = request.CurrentMerchant.MerchantRefId, NetAmount = request.NetAmount, MDRValue = request.MDRValue,
                ConsumerAmount = decimal.Parse(request.TxnAmount, CultureInfo.InvariantCulture) + decimal.Parse(request.FeeAmount, CultureInfo.InvariantCulture)
                    + decimal.Parse(request.TipAmount, CultureInfo.InvariantCulture)
            });
            ShadowBalance balance = Find(db, request);
            // With no shadow balance row, the AMS row is still saved and no balance moves.
            if (balance != null)
            {
                // Balance 5000 and NetAmount 975 give 4025 for a debit type and 5975 for any
                // other.
                balance.Balance += IsDebit(request.TxnTypeId) ? -request.NetAmount : request.NetAmount;
            }
            // One SaveChanges writes the AMS row and the balance change together.
            db.SaveChanges();
        }

        private static ShadowBalance Find(SOLRANEXDbContext db, ValidateShadowBalanceReq request)
        {
            // CurrentMerchant must be set; only the first row matching the merchant and currency
            // is used.
            return db.ShadowBalance.FirstOrDefault(x => x.MerchantRefId == request.CurrentMerchant.MerchantRefId && x.CurrencyId == request.CurrencyId);
        }

        private static bool IsDebit(int txnTypeId)
        {
            // A type id missing from the cache counts as a credit.
            return CacheManager.Instance.TransactionTypesList.Any(x => x.TransactionTypeId == txnTypeId && x.IsDebit);
        }
    }

    public class AMSService
    {
        /// <summary>The MDR percent of the transaction's merchant.</summary>
        public decimal? GetMDRValue(long txnId)
        {
            using var db = new SOLRANEXDbContext();
            Transaction transaction = db.Transaction.Find(txnId);
            // Null when the transaction or its merchant is not found, or when the merchant has no
            // MDR.
            return transaction == null ? null : db.Merchant.Find(transaction.MerchantRefId)?.MDR;
        }

        public decimal GetAcquirerFees(decimal amount, int merchantRefId, long? bankId, int txnTypeId, int? currencyId)
        {
            // MDR is a percent, so amount 10000 with MDR 2.5 gives 250; a missing merchant or MDR
            // gives 0.
            return amount * (MerchantDBHelper.GetMerchant(merchantRefId, false)?.MDR ?? 0) / 100;
        }
    }

    public static class SendNotificationToMerchant
    {
        /// <summary>
        /// One client is shared by all calls, as HttpClient is built for reuse across requests.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>Signs the notification with the secret key and posts it to the merchant; throws when the post fails.</summary>
        public static int Notifiy(NotifyPaymentReq request, string notifyUrl, string secretKey, int merchantRefId, int nodeId)
        {
            // Cleared first so an old hash never enters the signed text; the blank filter then
            // drops it.
            request.SecureHash = null;
            // Null or blank fields are left out and the rest sorted by name with the default
            // culture-aware string comparison, giving text such as
            // Amount=100&Currency=EGP&MerchantId=5. The merchant must build the same text to check
            // the hash.
            var fields = JObject.FromObject(request).Properties().Where(x => !string.IsNullOrWhiteSpace((string)x.Value)).OrderBy(x => x.Name);
            request.SecureHash = SecureHash.GenerateSecureHash(string.Join("&", fields.Select(x => x.Name + "=" + (string)x.Value)), secretKey);
            // The posted JSON carries every property, blank ones and the new SecureHash included,
            // not only the signed fields.
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            // Blocks the calling thread until the reply arrives; a non-2xx status throws
            // HttpRequestException, so Reported is returned only after a success status.
            client.PostAsync(notifyUrl, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
            return (int)ReportedState.Reported;
        }
    }
}
