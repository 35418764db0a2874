/*
 * xUnit tests that post CheckMerchantLimit requests through ServiceTest's Post and read the
 * validity flags of the JSON answer. Each test covers one check: the amount and balance limits,
 * the merchant's shadow balance, the order state, and the secure hash. Sql changes or reads the
 * database, and Ticket takes a refused answer and yields the id of its ExceptionLog row.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace SOLRANEX.Tests
{
    public class CheckMerchantLimitTests : ServiceTest
    {
        /// <summary>
        /// TerminalId is the merchant id plus 1000, so merchant 1001 uses terminal 2001. A null
        /// refNumber sends the request without an order.
        /// </summary>
        private JObject Check(decimal amount, decimal merchantId = 1001, string serviceCode = "00", string refNumber = null, string secureHash = null) => Post("CheckMerchantLimit", new
        {
            MerchantId = merchantId, TerminalId = merchantId + 1000, DateTimeLocalTrxn = "20261210120000", ServiceCode = serviceCode,
            AmountTrxn = amount, MerchantLimitType = 1, MethodId = 1, RefNumber = refNumber, SecureHash = secureHash
        });

        [Fact]
        public void AnAmountWithinTheLimitsIsValid()
        {
            var response = Check(100);

            foreach (string flag in new[] { "IsValidTransaction", "IsValidMerchantBalanceLimit", "IsValidTransactionLimit", "IsOrderValid" })
            {
                Assert.True((bool)response[flag], flag);
            }
            // 2 is SuccessEnum.Yes.
            Assert.Equal(2, (int)response["Success"]); // Yes
        }

        [Fact]
        public void AMerchantWithoutShadowBalanceFails()
        {
            // Service code 03 for merchant 1003 reaches its shadow balance, which it lacks, so the
            // balance flag fails.
            Assert.False((bool)Check(100, merchantId: 1003, serviceCode: "03")["IsValidMerchantBalanceLimit"]);
        }

        [Fact]
        public void AmountsPastTheLimitsFailTheirOwnCheck()
        {
            // 6000 is past the transaction limit, so that flag fails and TransactionLimitStatus
            // reports 1.
            var overTransactionLimit = Check(6000);
            Assert.False((bool)overTransactionLimit["IsValidTransactionLimit"]);
            Assert.Equal(1, (int)overTransactionLimit["TransactionLimitStatus"]);

            // Sets every shadow balance's transaction limit to 0 before the balance checks; only
            // the balance flag is asserted after this.
            Sql("UPDATE ShadowBalance SET TransactionLimit = 0");
            Assert.False((bool)Check(9500)["IsValidMerchantBalanceLimit"]); // credit past the balance limit
            // Service code 00 credits and 11 debits the merchant; a debit of 1500 fails while 1000
            // passes, so the balance lies between these amounts.
            Assert.False((bool)Check(1500, serviceCode: "11")["IsValidMerchantBalanceLimit"]); // debit past the balance
            Assert.True((bool)Check(1000, serviceCode: "11")["IsValidMerchantBalanceLimit"]);
        }

        [Fact]
        public void WithSecureHashOnEveryFieldIsSigned()
        {
            // The signed text lists the request fields in name order as name=value joined by &.
            // Amounts carry two decimals, booleans read False, and the merchant appears as
            // CardAcceptorIDcode.
            string hash = SecureHashOn("AmountTrxn=100.00&CardAcceptorIDcode=1001&DateTimeLocalTrxn=20261210120000&FeeAmount=0.00&MerchantLimitType=1&MethodId=1" +
                "&SameAmount=False&ServiceCode=00&TerminalId=2001&TipAmount=0.00");

            // The first call carries a RefNumber that the signed text lacks and goes to Ticket as
            // refused; the same hash without it is accepted.
            Ticket(Check(100, refNumber: "1", secureHash: hash));
            Assert.Equal(2, (int)Check(100, secureHash: hash)["Success"]);
        }

        [Fact]
        public void AnOrderInANonPayableStateIsRefused()
        {
            var response = Check(100, refNumber: "2");

            Assert.False((bool)response["IsOrderValid"]);
            // The order for reference 2 is in the Cancelled state, and the logged refusal names
            // that state.
            Assert.Contains("Cancelled", Sql($"SELECT Message FROM ExceptionLog WHERE Id = {Ticket(response)}"));
        }

        [Fact]
        public void TheLastAllowedPaymentMarksTheOrderPaid()
        {
            Assert.True((bool)Check(100, refNumber: "1")["IsOrderValid"]);

            // The check sends order 7001 with status 1, which is OrderPaymentStatus.Paid, so the
            // same order is no longer payable on the next check.
            Assert.Contains("\"OrderId\":7001,\"Status\":1", Sql("SELECT AdditionalExternalRequest FROM CommunicationLog WHERE OperationName = 'CheckMerchantLimit'"));
            Assert.False((bool)Check(100, refNumber: "1")["IsOrderValid"]);
        }

        [Fact]
        public void APresentmentMerchantPayingWithoutOrderIsRefused()
        {
            var response = Check(100, merchantId: 1003);

            // Merchant 1003 is refused a payment that has no order.
            Assert.False((bool)response["IsValidTransaction"]);
            Ticket(response);
        }
    }
}
