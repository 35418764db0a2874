/*
 * Checks library pieces directly, without HTTP: the HMAC secure hash, the RC5 and RC4 ciphers
 * keyed from ConfParameter rows, the per-bank configuration lookup, notification deduplication and
 * a merchant lookup through its parent. Each test runs on the fresh seeded database that the
 * ServiceTest base builds, so SQL changes made here stay within one test.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Framework.Manager;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;
using Xunit;

namespace SOLRANEX.Tests
{
    public class FrameworkTests : ServiceTest
    {
        [Fact]
        public void SecureHashIsHmacSha256WithTheHexKey()
        {
            // RFC 4231, test case 2
            Assert.Equal("5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843", SecureHash.GenerateSecureHash("what do ya want for nothing?", "4A656665"));
        }

        [Fact]
        public void CiphersMatchTheirReferenceVectors()
        {
            // The ciphers read their keys from ConfParameter, so these rows must be overwritten
            // before any encrypt or decrypt call for the output to match the reference vectors.
            Sql("UPDATE ConfParameter SET Value = '00000000000000000000000000000000' WHERE Name = 'RC5Key'; UPDATE ConfParameter SET Value = 'Key' WHERE Name = 'RC4Key'");

            // RC5-32/12/16, zero key and block (Rivest); the second block is the padding
            Assert.StartsWith("21A5DBEE154B8F6D", System.Convert.ToHexString(System.Convert.FromBase64String(RC5DataEncryption.EncryptData("\0\0\0\0\0\0\0\0"))));
            // The round trip of Arabic text with digits shows that multibyte characters survive
            // encryption, padding and decryption.
            Assert.Equal("كلمة السر 123", RC5DataEncryption.DecryptData(RC5DataEncryption.EncryptData("كلمة السر 123")));
            Assert.Equal("Plaintext", RC4DataEncryption.DecryptData("BBF316E8D940AF0AD3"));
        }

        [Fact]
        public void ABanksOwnSettingWinsOverTheGeneralOne()
        {
            // The row carries BankId 1 only, so bank 2 has no setting of its own and falls back to
            // the general one, which the second assertion expects to be off.
            Sql("INSERT INTO ConfParameter (Name, Value, BankId) VALUES ('EnableMultiRefund', 'true', 1)");

            Assert.True(SysConfigurationManager.EnableMultiRefundTransactionPerBank(1));
            Assert.False(SysConfigurationManager.EnableMultiRefundTransactionPerBank(2));
        }

        [Fact]
        public void ASecondNotificationOfTheSamePWMSTransactionIsNotInserted()
        {
            long id = UserNotificationDBHelper.SaveNotification(new UserNotification { PWMSTransId = 77 });

            Assert.True(id > 0);
            // A new notification with an already stored PWMSTransId answers -30 instead of an id,
            // while one carrying the existing Id is saved and answers that same id.
            Assert.Equal(-30, UserNotificationDBHelper.SaveNotification(new UserNotification { PWMSTransId = 77 }));
            Assert.Equal(id, UserNotificationDBHelper.SaveNotification(new UserNotification { Id = id, PWMSTransId = 77, IsPaid = true }));
        }

        [Fact]
        public void ATerminalOfABranchIsFoundThroughItsParent()
        {
            // Merchant 4 is inactive and has ParentMerchantRefId 1. The terminal lookup with 1 as
            // its second argument still finds it, but GetMerchant(4) answers null unless false is
            // passed.
            Sql("INSERT INTO Merchant (MerchantRefId, MerchantId, MerchantName, IsActive, IsPresentment, ParentMerchantRefId) VALUES (4, 1004, 'Cairo Coffee Zamalek', 0, 0, 1);" +
                "INSERT INTO TerminalMerchant (NodeId, MerchantRefId) VALUES (2, 4)");

            Assert.Equal(4, TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(2, 1).MerchantRefId);
            Assert.Null(MerchantDBHelper.GetMerchant(4));
            Assert.NotNull(MerchantDBHelper.GetMerchant(4, false));
        }
    }
}
