/*
 * Checks the ValidatePassword endpoint, which receives the password RC5-encrypted with the seeded
 * key. It answers Success or Failure in MWMessage and answers an error ticket for a missing
 * MerchantId or a bad signature.
 */
using SOLRANEX.Security;
using Xunit;

namespace SOLRANEX.Tests
{
    public class ValidatePasswordTests : ServiceTest
    {
        /// <summary>
        /// EncryptData runs again on every call. The signed test passes only because the same
        /// password yields the same ciphertext each time.
        /// </summary>
        private object Request(string password, decimal merchantId = 1001, string secureHash = null) => new
        {
            MerchantId = merchantId, DateTimeLocalTrxn = "20261210120000", Password = RC5DataEncryption.EncryptData(password), SecureHash = secureHash
        };

        [Fact]
        public void RightPasswordSucceedsAndWrongOneFails()
        {
            Assert.Equal("Success", (string)Post("ValidatePassword", Request("Coffee@2026"))["MWMessage"]);
            // The two passwords differ only in the case of the first letter, so the comparison is
            // case-sensitive.
            Assert.Equal("Failure", (string)Post("ValidatePassword", Request("coffee@2026"))["MWMessage"]);
        }

        [Fact]
        public void WithoutMerchantIdAnswersATicketAndStoresTheException()
        {
            var response = Post("ValidatePassword", Request("Coffee@2026", merchantId: 0));

            // A missing MerchantId answers action code 96 and a ticket. The ticket number is the
            // ExceptionLog Id, and that row is linked to a CommunicationLog row.
            Assert.Equal("96", (string)response["MWActionCode"]);
            long ticket = Ticket(response);
            Assert.Contains("MerchantId", Sql($"SELECT Message FROM ExceptionLog WHERE Id = {ticket} AND CommunicationLogId IS NOT NULL"));
        }

        [Fact]
        public void WithSecureHashOnOnlyTheHashOfTheFieldsPasses()
        {
            string hash = SecureHashOn("CardAcceptorIDcode=1001&DateTimeLocalTrxn=20261210120000&Password=" + RC5DataEncryption.EncryptData("Coffee@2026"));

            // A lowercased hash, no hash and a correct hash over a different password are each
            // refused. Only the uppercase hex over exactly the fields sent passes.
            Ticket(Post("ValidatePassword", Request("Coffee@2026", secureHash: hash.ToLower())));
            Ticket(Post("ValidatePassword", Request("Coffee@2026")));
            Ticket(Post("ValidatePassword", Request("coffee@2026", secureHash: hash)));
            Assert.Equal("Success", (string)Post("ValidatePassword", Request("Coffee@2026", secureHash: hash))["MWMessage"]);
        }
    }
}
