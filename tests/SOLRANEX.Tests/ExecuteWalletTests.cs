/*
 * xUnit tests that post ExecuteWallet requests, wait with WaitForJobs for work that finishes after
 * the answer, and then check the stored rows and shadow balances. They also check what reached the
 * outside hosts through HostOutput, and the mail and log files written to disk. Service codes 00,
 * 03, 04, 08, 09 and 11 cover payment, merchant-to-merchant transfer, top-up and the refunds.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SOLRANEX.Tests
{
    public class ExecuteWalletTests : ServiceTest
    {
        /// <summary>
        /// Defaults to merchant 1001 on terminal 2001. Fields in more are merged into the request,
        /// so a field given there replaces the default of the same name.
        /// </summary>
        private static object Wallet(string serviceCode, string reference, int amount, object more = null)
        {
            var request = Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                CardAcceptorIDcode = 1001, CardAcceptorTerminalID = 2001, DateTimeLocalTrxn = "20261210120000", ServiceCode = serviceCode,
                ReferenceNumber = reference, AmountTrxn = amount, SenderName = "Omar Hassan", ReceiverName = "Omar Hassan"
            });
            if (more != null) request.Merge(Newtonsoft.Json.Linq.JObject.FromObject(more));
            return request;
        }

        /// <summary>
        /// Gives the merchant's shadow balance as the text Sql returns.
        /// </summary>
        private static string Balance(int merchantRefId) => Sql($"SELECT Balance FROM ShadowBalance WHERE MerchantRefId = {merchantRefId}");

        [Fact]
        public void PaymentWithFeeAndTipIsStoredSettledAndNotified()
        {
            long id = (long)Post("ExecuteWallet", Wallet("00", "RRN-1", 10000, new { FeeAmount = 200, TipAmount = 300 }))["ReferenceNumber"];
            // The assertions below need the settlement, notify, push and mail jobs finished.
            WaitForJobs();

            Assert.Equal("8", Sql($"SELECT TxnTypeId FROM \"Transaction\" WHERE ID = {id} AND ExternalReceiptNo = 'RRN-1'"));
            // The fee and tip rows add to 200 + 300 = 500.
            Assert.Equal("500", Sql($"SELECT sum(Amount) FROM TransactionFee WHERE TransactionId = {id}"));
            Assert.Equal("1", Sql($"SELECT count(*) FROM RefundShadowBalance WHERE TxnId = {id}"));
            // The consumer amount is 10000 + 200 + 300 = 10500.
            Assert.Equal("10500", Sql($"SELECT ConsumerAmount FROM AMSTransaction WHERE TxnId = {id}"));
            Assert.Equal("110350", Balance(1)); // 100000 + 10000 + 300 + 200 - 1.5% of 10000
            // The notify call goes to the merchant's path, carries the new id as SystemReference,
            // and is signed with 64 hex digits.
            Assert.Matches("notify /merchant1001: .*\"SystemReference\":\"" + id + "\".*\"SecureHash\":\"[0-9A-F]{64}\"", HostOutput("notify"));
            Assert.Equal("3", Sql($"SELECT Reported FROM \"Transaction\" WHERE ID = {id}"));
            // 10500 in minor units with EGP's two decimal places shows as 105.00 in the English
            // push.
            Assert.Contains("push fb-token-1001 [En]: Transfer of EGP 105.00 with Omar Hassan completed", HostOutput("push"));
            Assert.Contains(Directory.GetFiles("Mails"), mail => File.ReadAllText(mail).Contains("settlement@bank1.example") && File.ReadAllText(mail).Contains("RRN-1"));
            Assert.Contains("TransactionID: RRN-1", File.ReadAllText(Path.Combine("Logs", "ExecuteWallet.log")));
        }

        [Fact]
        public void TheSameReferenceAgainAnswersTheSameIdAndStoresNothing()
        {
            // A second post of the same reference answers the first id.
            long id = (long)Post("ExecuteWallet", Wallet("00", "RRN-1", 10000))["ReferenceNumber"];
            WaitForJobs();

            Assert.Equal(id, (long)Post("ExecuteWallet", Wallet("00", "RRN-1", 10000))["ReferenceNumber"]);
            // Twelve simultaneous posts of one new reference all answer a single id. The counts
            // below then show one stored transaction and one logged call per reference.
            Assert.Single(PostAtOnce("ExecuteWallet", 12, _ => Wallet("00", "RRN-2", 10000)).Select(response => (long)response["ReferenceNumber"]).Distinct());
            WaitForJobs();
            Assert.Equal("2", Sql("SELECT count(*) FROM \"Transaction\""));
            Assert.Equal("2", Sql("SELECT count(*) FROM CommunicationLog WHERE OperationName = 'ExecuteWallet'"));
        }

        [Fact]
        public void MerchantToMerchantStoresBothLegsAndMovesBothBalances()
        {
            Post("ExecuteWallet", Wallet("03", "RRN-2", 5000, new { SenderIDcode = 1002, SenderTerminalID = 2002 }));
            WaitForJobs();

            // The two legs share the receipt number: merchant 1 gets type 7 and merchant 2 gets
            // type 10, in ID order.
            Assert.Equal("1:7,2:10", Sql("SELECT group_concat(MerchantRefId || ':' || TxnTypeId) FROM (SELECT * FROM \"Transaction\" WHERE ExternalReceiptNo = 'RRN-2' ORDER BY ID)"));
            // Traced: 100000 + 5000 - 75 = 104925.
            Assert.Equal("104925", Balance(1)); // credit of 5000 less 1.5%
            Assert.Equal("95050", Balance(2)); // debit of 5000 less 1%
            Assert.Contains("push fb-token-1001 [En]: Transfer of EGP 50.00 with Omar Hassan completed", HostOutput("push"));
            // The sending merchant receives its push in Arabic.
            Assert.Contains("push fb-token-1002 [Ar]: اكتمل تحويل", HostOutput("push"));
        }

        [Fact]
        public void MerchantToMerchantRefundAddsToItsOriginalsRunningDebit()
        {
            Post("ExecuteWallet", Wallet("03", "RRN-2", 5000, new { SenderIDcode = 1002, SenderTerminalID = 2002 }));
            WaitForJobs();
            // Merchant 1002 refunds 1000 of the transfer RRN-2 back to merchant 1001.
            Post("ExecuteWallet", Wallet("09", "RRN-11", 1000, new { CardAcceptorIDcode = 1002, CardAcceptorTerminalID = 2002, SenderIDcode = 1001,
                SenderTerminalID = 2001, OriginalTahweelTransactionId = "RRN-2", RefundSource = 1 }));
            WaitForJobs();

            string original = Sql("SELECT ID FROM \"Transaction\" WHERE ExternalReceiptNo = 'RRN-2' AND MerchantRefId = 1");
            // Merchant 1's refund leg, of type 14, points at merchant 1's leg of the original
            // transfer.
            Assert.Equal(original, Sql("SELECT OriginalTxnId FROM \"Transaction\" WHERE ExternalReceiptNo = 'RRN-11' AND MerchantRefId = 1 AND TxnTypeId = 14"));
            Assert.Equal("1000|1", Sql($"SELECT CAST(RunningDR AS INTEGER) || '|' || RunningDRCount FROM RefundShadowBalance WHERE TxnId = {original}"));
        }

        [Fact]
        public void MerchantToMerchantWithoutSenderIsRefused()
        {
            Ticket(Post("ExecuteWallet", Wallet("03", "RRN-2", 5000)));

            // The refusal names CardAcceptorIDcode and CardAcceptorTerminalID, and nothing is
            // stored.
            Assert.Contains("CardAcceptorIDcode,CardAcceptorTerminalID", Sql("SELECT Message FROM ExceptionLog ORDER BY Id LIMIT 1"));
            Assert.Equal("0", Sql("SELECT count(*) FROM \"Transaction\""));
        }

        [Fact]
        public void WithSecureHashOnEveryFieldIsSigned()
        {
            // Unlike in CheckMerchantLimit, amounts appear unformatted here, and unset numeric
            // fields are signed as 0.
            string hash = SecureHashOn("AmountTrxn=10000&CardAcceptorIDcode=1001&CardAcceptorTerminalID=2001&DateTimeLocalTrxn=20261210120000&FeeAmount=0&IsLogForBusinessExp=False" +
                "&PWMSTxnId=0&ReceiverName=Omar Hassan&ReferenceNumber=RRN-1&SenderIDcode=0&SenderName=Omar Hassan&SenderTerminalID=0&ServiceCode=00&TipAmount=0");

            // A FeeAmount of 5000 no longer matches the signed 0, so the request is refused and
            // nothing is stored.
            Ticket(Post("ExecuteWallet", Wallet("00", "RRN-1", 10000, new { FeeAmount = 5000, SecureHash = hash })));
            Assert.Equal("0", Sql("SELECT count(*) FROM \"Transaction\""));
            Assert.True((long)Post("ExecuteWallet", Wallet("00", "RRN-1", 10000, new { SecureHash = hash }))["ReferenceNumber"] > 0);
        }

        [Fact]
        public void RefundIsLinkedToItsOriginal()
        {
            long original = (long)Post("ExecuteWallet", Wallet("00", "RRN-1", 10000))["ReferenceNumber"];
            WaitForJobs();

            // A refund of 4000 against payment RRN-1, with its reason.
            long refund = (long)Post("ExecuteWallet", Wallet("11", "RRN-3", 4000, new { OriginalTahweelTransactionId = "RRN-1", RefundSource = 1, RefundReason = "damaged" }))["ReferenceNumber"];
            WaitForJobs();

            Assert.Equal(original.ToString(), Sql($"SELECT OriginalTxnId FROM \"Transaction\" WHERE ID = {refund} AND TxnTypeId = 12"));
            Assert.Equal("1", Sql($"SELECT IsRefunded FROM \"Transaction\" WHERE ID = {original}"));
            // The refund adds 4000 and one count to the original's running debit.
            Assert.Equal("4000|1", Sql($"SELECT CAST(RunningDR AS INTEGER) || '|' || RunningDRCount FROM RefundShadowBalance WHERE TxnId = {original}"));
            Assert.Equal("damaged", Sql("SELECT RefundReason FROM RefundTransactionDetails"));
        }

        [Fact]
        public void RefundWithoutItsOriginalIsRefusedAndNotStored()
        {
            Post("ExecuteWallet", Wallet("03", "RRN-2", 5000, new { SenderIDcode = 1002, SenderTerminalID = 2002 }));
            WaitForJobs();

            // The first and third refusals name an original that does not exist; the second uses
            // 08, which refunds only a payment, against a transfer.
            Ticket(Post("ExecuteWallet", Wallet("11", "RRN-3", 4000, new { OriginalTahweelTransactionId = "RRN-9" })));
            Ticket(Post("ExecuteWallet", Wallet("08", "RRN-3", 4000, new { OriginalTahweelTransactionId = "RRN-2" }))); // 08 refunds a payment only
            Ticket(Post("ExecuteWallet", Wallet("09", "RRN-3", 1000, new { SenderIDcode = 1002, SenderTerminalID = 2002, OriginalTahweelTransactionId = "RRN-9" })));
            WaitForJobs();
            Assert.Equal("0", Sql("SELECT count(*) FROM \"Transaction\" WHERE ExternalReceiptNo = 'RRN-3'"));
        }

        [Fact]
        public void TopUpPastTheShadowBalanceIsRefused()
        {
            // 200000 is more than the merchant's shadow balance of 100000.
            var response = Post("ExecuteWallet", Wallet("04", "RRN-4", 200000));

            Assert.Equal("1", (string)response["MWActionCode"]);
            Assert.Contains("does not cover", Sql($"SELECT Message FROM ExceptionLog WHERE Id = {Ticket(response)}"));
            Assert.Equal("0", Sql("SELECT count(*) FROM \"Transaction\""));
        }

        [Fact]
        public void BusinessExceptionIsStoredAsSuch()
        {
            // IsLogForBusinessExp stores one row with ResponseCode 2 and the reference in
            // ExtraInformation, and leaves the balance unchanged.
            Post("ExecuteWallet", Wallet("00", "RRN-6", 1000, new { IsLogForBusinessExp = true }));

            Assert.Equal("2|RRN-6", Sql("SELECT ResponseCode || '|' || ExtraInformation FROM \"Transaction\""));
            Assert.Equal("100000", Balance(1));
        }

        [Fact]
        public void PaymentOfAQROrderIsConfirmedAtInvoiceCloudAndMarksTheRequestPaid()
        {
            // An unpaid notification for PWMS transaction 9003, SignalR switched on, and QR order
            // 3 set to source 2 make up the setup.
            Sql("INSERT INTO UserNotification (Date, PWMSTransId, MerchantRefId, IsPaid) VALUES ('2026-12-10', 9003, 1, 0);" +
                "UPDATE ConfParameter SET Value = 'true' WHERE Name = 'IsUseSignalR'; UPDATE QROrder SET OrderSource = 2 WHERE Id = 3");

            long id = (long)Post("ExecuteWallet", Wallet("00", "RRN-7", 1000, new { PWMSTxnId = 9003 }))["ReferenceNumber"];
            WaitForJobs();

            // The transaction takes QR order 3 and its URN, and the order in turn records the
            // transaction id.
            Assert.Equal("3|INV-7003", Sql($"SELECT OrderId || '|' || URN FROM \"Transaction\" WHERE ID = {id}"));
            Assert.Equal(id.ToString(), Sql("SELECT TransactionId FROM QROrder WHERE Id = 3"));
            Assert.Contains("\"MWMessage\":\"Payment confirmed\"", Sql("SELECT ExternalResponse FROM CommunicationLog WHERE OperationName = 'ConfirmPaymentOrderService'"));
            Assert.Equal("1", Sql("SELECT IsPaid FROM UserNotification WHERE PWMSTransId = 9003"));
            // The host counts one more payment and answers 5, PartiallyPaid, because the order has
            // not reached its maximum number of payments.
            Assert.Contains("\"OrderStatus\":5", Sql("SELECT ExternalResponse FROM CommunicationLog WHERE OperationName = 'CheckStatus'"));
        }
    }
}
