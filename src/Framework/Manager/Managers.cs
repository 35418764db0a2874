/*
 * Small shared services. A process-wide cache loads the transaction types once. A net settlement
 * sum is computed, and a currency's decimal fraction is looked up. A push notification is posted
 * in the background, with its URL and key taken from SysConfigurationManager and its failures sent
 * to LogManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Common.Constants;
using Common.DbPropertyLayer;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;

namespace Framework.Manager
{
    public class CacheManager
    {
        public static CacheManager Instance { get; } = new CacheManager();

        /// <summary>
        /// Lazy's default mode is thread-safe: the first reader loads the table and later readers
        /// share the same list. If the load throws, that exception is cached and rethrown on every
        /// later access. Rows added to the table later are not seen until the process restarts.
        /// </summary>
        private readonly Lazy<List<TransactionTypes>> transactionTypes = new Lazy<List<TransactionTypes>>(() =>
        {
            using var db = new SOLRANEXDbContext();
            return db.TransactionTypes.ToList();
        });

        public List<TransactionTypes> TransactionTypesList => transactionTypes.Value;
    }

    public static class TransactionManager
    {
        /// <summary>What the merchant is settled: amount + tip + fee less the acquirer's fees.</summary>
        public static decimal CalcNetSettlement(int txnTypeId, decimal amount, decimal tipAmount, decimal feeAmount, decimal acquirerFees, decimal? mdrValue, long bankId)
        {
            // Example: amount 100 + tip 5 + fee 2 − acquirer fees 3 gives 104.
            return amount + tipAmount + feeAmount - acquirerFees;
        }
    }

    public static class CurrencyManagement
    {
        public static int GetDecimalFraction(int currencyId)
        {
            using var db = new SOLRANEXDbContext();
            // Find returns null for an unknown id, so reading DecimalFraction then throws a
            // NullReferenceException.
            return db.Currency.Find(currencyId).DecimalFraction;
        }
    }

    public static class PushNotificationManager
    {
        /// <summary>
        /// A single client is reused for every push instead of being created per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>Posts the push to the push service (its URL and key are settings); failures are logged.</summary>
        public static Task NotifyAsync(string fbToken, int templateId, string message, long notificationId, CUBELang lang, string transactionId, string title, string type = null)
        {
            // Both settings are read on the caller's thread before the task starts, so a failed
            // settings lookup throws to the caller and is not logged.
            var push = new
            {
                Key = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PushNotificationKey),
                Token = fbToken, TemplateId = templateId, Message = message, NotificationId = notificationId,
                Lang = lang.ToString(), TransactionId = transactionId, Title = title, Type = type
            };
            string url = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PushNotificationURL);
            // Failures inside the task, including a non-success status raised by
            // EnsureSuccessStatusCode, are logged and not rethrown. Awaiting the returned task
            // therefore does not fault for HTTP errors.
            return Task.Run(async () =>
            {
                try
                {
                    (await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(push), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    LogManager.LogException(ex);
                }
            });
        }
    }
}
