/*
 * Exercises the UnregisterMerchant endpoint, which removes the TerminalMerchant row of terminal
 * 2003 (node 3 in the seed data) for merchant 1003. The seeded case also writes an audit of the
 * wallet the terminal held, while a terminal moved to another wallet is removed without one.
 * Further tests cover signing and an unknown terminal.
 */
using Xunit;

namespace SOLRANEX.Tests
{
    public class UnregisterMerchantTests : ServiceTest
    {
        /// <summary>
        /// This is the shared unsigned body. TerminalId 2003 corresponds to NodeId 3 in the seed
        /// data.
        /// </summary>
        private static readonly object request = new { MerchantId = 1003, TerminalId = 2003, DateTimeLocalTrxn = "20261210120000" };

        [Fact]
        public void RemovesTheTerminalAndAuditsTheWalletItHeld()
        {
            var response = Post("UnregisterMerchant", request);

            // A successful unregister leaves MWMessage null rather than answering "Success".
            Assert.Null((string)response["MWMessage"]);
            Assert.Equal("0", Sql("SELECT count(*) FROM TerminalMerchant WHERE NodeId = 3"));
            Assert.Equal("1", Sql("SELECT count(*) FROM Audit"));
            // The delete log row for destination '3' keeps the old wallet W-1003 serialized.
            Assert.Contains("\"Old\":\"W-1003\"", Sql("SELECT OldDataUpdateSerialized FROM AuditactionLog WHERE Destination = '3' AND ActionName = 'Delete'"));
            Assert.Equal("1", Sql("SELECT count(*) FROM CommunicationLog WHERE OperationName = 'UnregisterMerchant' AND TerminalNodeId = 3"));
        }

        [Fact]
        public void ATerminalOnAnotherWalletIsRemovedWithoutAudit()
        {
            // Once the terminal is on wallet 2, the deletion writes no AuditactionLog row.
            Sql("UPDATE Terminal SET WalletAccountId = 2 WHERE NodeId = 3");

            Post("UnregisterMerchant", request);

            Assert.Equal("0", Sql("SELECT count(*) FROM TerminalMerchant WHERE NodeId = 3"));
            Assert.Equal("0", Sql("SELECT count(*) FROM AuditactionLog"));
        }

        [Fact]
        public void WithSecureHashOnTheTerminalIsSigned()
        {
            string hash = SecureHashOn("CardAcceptorIDcode=1003&DateTimeLocalTrxn=20261210120000&TerminalId=2003");

            // This hash leaves out TerminalId, so the request is refused. The hash from the first
            // line, which includes it, passes.
            Ticket(Post("UnregisterMerchant", new { MerchantId = 1003, TerminalId = 2003, DateTimeLocalTrxn = "20261210120000", SecureHash = SecureHashOn("CardAcceptorIDcode=1003&DateTimeLocalTrxn=20261210120000") }));
            Assert.Null((string)Post("UnregisterMerchant", new { MerchantId = 1003, TerminalId = 2003, DateTimeLocalTrxn = "20261210120000", SecureHash = hash })["MWMessage"]);
            Assert.Equal("0", Sql("SELECT count(*) FROM TerminalMerchant WHERE NodeId = 3"));
        }

        [Fact]
        public void AnUnknownTerminalIsRefusedWithATicket()
        {
            Ticket(Post("UnregisterMerchant", new { MerchantId = 1003, TerminalId = 9999, DateTimeLocalTrxn = "20261210120000" }));

            // The three seeded rows remain, so the refused request deleted nothing.
            Assert.Equal("3", Sql("SELECT count(*) FROM TerminalMerchant"));
        }
    }
}
