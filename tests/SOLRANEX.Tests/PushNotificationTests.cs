/*
 * Drives the PushNotification endpoint over HTTP and checks the rows in UserNotification and the
 * lines the Hosts stub prints for each push. Request builds every body from a merchant id, a
 * transaction id and an optional hash. The tests cover the language chosen per merchant, duplicate
 * suppression, recovery after a failed save, signing and refusal.
 */
using Xunit;

namespace SOLRANEX.Tests
{
    public class PushNotificationTests : ServiceTest
    {
        /// <summary>
        /// To repeats the merchant id as text. A null SecureHash sends the request unsigned.
        /// </summary>
        private static object Request(decimal merchantId, int pwmsTxnId, string secureHash = null) => new
        {
            MerchantId = merchantId, DateTimeLocalTrxn = "20261210120000", PWMSTxnId = pwmsTxnId, NotificationType = 1, From = "01001234567",
            FromName = "Omar Hassan", To = merchantId.ToString(), ToName = "Merchant", FormatAmount = "EGP 50.00", FormatAmount_Ar = "ج.م 50.00", SecureHash = secureHash
        };

        [Fact]
        public void RequestToPayIsStoredAndPushedInTheUsersLanguage()
        {
            // In the seed data, merchant 1001 is pushed in English and 1002 in Arabic, as the host
            // lines checked below show.
            Assert.Equal("Success", (string)Post("PushNotification", Request(1001, 5001))["MWMessage"]);
            Assert.Equal("Success", (string)Post("PushNotification", Request(1002, 5002))["MWMessage"]);

            // Both language texts are stored on one row and are joined here with SQLite's ||
            // operator.
            Assert.Equal("Omar Hassan requests a payment of EGP 50.00|Omar Hassan يطلب دفع ج.م 50.00", Sql("SELECT Message || '|' || MessageAr FROM UserNotification WHERE PWMSTransId = 5001"));
            Assert.Contains("push fb-token-1001 [En]: Omar Hassan requests a payment of EGP 50.00", HostOutput("fb-token-1001"));
            Assert.Contains("push fb-token-1002 [Ar]: Omar Hassan يطلب دفع ج.م 50.00", HostOutput("fb-token-1002"));
        }

        [Fact]
        public void TheSameTransactionAgainStoresAndPushesNothing()
        {
            Post("PushNotification", Request(1001, 5001));
            // Waits for the first push to print, so the duplicate is sent only after it.
            HostOutput("fb-token-1001");

            Assert.Equal("Success", (string)Post("PushNotification", Request(1001, 5001))["MWMessage"]);
            // The duplicate still answers Success. The pause gives any push it might start time to
            // print before the counts are taken.
            System.Threading.Thread.Sleep(500);
            Assert.Equal("1", Sql("SELECT count(*) FROM UserNotification"));
            // Exactly one match means the duplicate pushed nothing.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(HostOutput("push"), "push fb-token-1001"));
        }

        [Fact]
        public void AFailedSaveAnswersATicketAndHoldsUpNoLaterRequest()
        {
            // The trigger aborts every insert, so the save fails and the response carries a
            // ticket. Dropping it afterwards lets the later inserts succeed.
            Sql("CREATE TRIGGER NoInsert BEFORE INSERT ON UserNotification BEGIN SELECT RAISE(ABORT, 'disk full'); END");
            Ticket(Post("PushNotification", Request(1001, 5001)));
            Sql("DROP TRIGGER NoInsert");

            // Eight concurrent requests with ids 5002 to 5009 must all answer Success within
            // PostAtOnce's ten seconds, so the failed save can't still be blocking them.
            Assert.All(PostAtOnce("PushNotification", 8, i => Request(1001, 5002 + i)), response => Assert.Equal("Success", (string)response["MWMessage"]));
        }

        [Fact]
        public void WithSecureHashOnEveryFieldIsSigned()
        {
            // The fields are in alphabetical order, MerchantId is signed under the name
            // CardAcceptorIDcode, and SecureHash itself is left out.
            string hash = SecureHashOn("CardAcceptorIDcode=1001&DateTimeLocalTrxn=20261210120000&FormatAmount=EGP 50.00&FormatAmount_Ar=ج.م 50.00&From=01001234567" +
                "&FromName=Omar Hassan&NotificationType=1&PWMSTxnId=5001&To=1001&ToName=Merchant");

            // The hash covers 5001, so sending it with 5002 is refused. Only 5001 is stored, as
            // group_concat shows.
            Ticket(Post("PushNotification", Request(1001, 5002, hash)));
            Assert.Equal("Success", (string)Post("PushNotification", Request(1001, 5001, hash))["MWMessage"]);
            Assert.Equal("5001", Sql("SELECT group_concat(PWMSTransId) FROM UserNotification"));
        }

        [Fact]
        public void AMerchantWithoutWalletOrARequestWithoutTransactionIsRefused()
        {
            // PWMSTxnId 0 is refused. Then clearing merchant 1's wallet makes an otherwise valid
            // request fail as well, and neither request stores a row.
            Ticket(Post("PushNotification", Request(1001, 0)));
            Sql("UPDATE Merchant SET WalletAccountId = NULL WHERE MerchantRefId = 1");
            Ticket(Post("PushNotification", Request(1001, 5001)));

            Assert.Equal("0", Sql("SELECT count(*) FROM UserNotification"));
        }
    }
}
