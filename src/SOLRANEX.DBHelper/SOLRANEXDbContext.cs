/*
 * Entity Framework Core context over a SQLite database whose location is the static
 * ConnectionString, which must be set before the first context is built because OnConfiguring
 * reads it for every new instance. Each DbSet maps one table. OnModelCreating sets the keys that
 * are not named by convention and a unique index on the notifications' PWMS transaction id. It
 * also seeds one currency, the transaction types and the configuration parameters. The helper
 * classes open a short-lived instance of this context for each call.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SOLRANEX.DBHelper
{
    /// <summary>The service's one database; each table is named after its entity.</summary>
    public class SOLRANEXDbContext : DbContext
    {
        /// <summary>Set once at start from appsettings.json.</summary>
        public static string ConnectionString { get; set; }

        public DbSet<Merchant> Merchant { get; set; }
        public DbSet<Terminal> Terminal { get; set; }
        public DbSet<TerminalMerchant> TerminalMerchant { get; set; }
        public DbSet<WalletAccount> WalletAccount { get; set; }
        public DbSet<MerchantChannel> MerchantChannel { get; set; }
        public DbSet<UserProfile> UserProfile { get; set; }
        public DbSet<UserNotification> UserNotification { get; set; }
        public DbSet<Transaction> Transaction { get; set; }
        public DbSet<TransactionTypes> TransactionTypes { get; set; }
        public DbSet<TransactionFee> TransactionFee { get; set; }
        public DbSet<QROrder> QROrder { get; set; }
        public DbSet<ShadowBalance> ShadowBalance { get; set; }
        public DbSet<AMSTransaction> AMSTransaction { get; set; }
        public DbSet<RefundShadowBalance> RefundShadowBalance { get; set; }
        public DbSet<RefundTransactionDetails> RefundTransactionDetails { get; set; }
        public DbSet<Currency> Currency { get; set; }
        public DbSet<ConfParameter> ConfParameter { get; set; }
        public DbSet<Audit> Audit { get; set; }
        public DbSet<AuditactionLog> AuditactionLog { get; set; }
        public DbSet<CommunicationLog> CommunicationLog { get; set; }
        public DbSet<ExceptionLog> ExceptionLog { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // SQLite does not take part in TransactionScope; the cubes' scopes are kept but not enforced.
            optionsBuilder.UseSqlite(ConnectionString)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.AmbientTransactionWarning));
        }

        /// <summary>Decimals are kept as REAL, so that SQL compares and adds them as numbers.</summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Every decimal property of every entity goes through double on its way into and out
            // of the database, so stored amounts keep double precision rather than decimal's.
            configurationBuilder.Properties<decimal>().HaveConversion<double>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Merchant, Terminal and UserProfile use MerchantRefId, NodeId and UserId as keys
            // instead of an Id column, so these keys must be named here.
            modelBuilder.Entity<Merchant>().HasKey(x => x.MerchantRefId);
            modelBuilder.Entity<Terminal>().HasKey(x => x.NodeId);
            modelBuilder.Entity<UserProfile>().HasKey(x => x.UserId);
            // ValueGeneratedNever keeps the database from generating TransactionTypeId, so each
            // seeded row keeps the numeric value of its enum member as its id.
            modelBuilder.Entity<TransactionTypes>().HasKey(x => x.TransactionTypeId);
            modelBuilder.Entity<TransactionTypes>().Property(x => x.TransactionTypeId).ValueGeneratedNever();
            // SaveNotification relies on the DbUpdateException from this index to answer -30 for a
            // second notification of the same PWMS transaction; SQLite still allows many rows
            // whose PWMSTransId is null.
            modelBuilder.Entity<UserNotification>().HasIndex(x => x.PWMSTransId).IsUnique();
            modelBuilder.Entity<Currency>().HasData(new Currency { Id = 818, Code = "EGP", DecimalFraction = 2 });

            // Every seeded transaction type shares this one message type id text.
            string mt = MessageTypeConstants.MT700.ToString();
            // Builds one seed row: the id is the enum value, the name is the enum member's name,
            // and the processing code is stored as the text of the given number.
            TransactionTypes Type(TransactionTypeLookup id, int processingCode, bool isRefund, bool isDebit) => new TransactionTypes
            {
                TransactionTypeId = (int)id, Name = id.ToString(), ProcessingCode = processingCode.ToString(), MessageTypeID = mt, IsRefund = isRefund, IsDebit = isDebit
            };
            // HasData rows reach the database only when it is created or migrated, so editing them
            // here leaves an existing database unchanged.
            modelBuilder.Entity<TransactionTypes>().HasData(
                Type(TransactionTypeLookup.Payment, 0, false, false),
                Type(TransactionTypeLookup.M2MReceive, 3, false, false),
                Type(TransactionTypeLookup.M2MSend, ProcessingCodeConstants.PC3, false, true),
                Type(TransactionTypeLookup.TopUp, 4, false, true),
                Type(TransactionTypeLookup.CashIn, 5, false, false),
                Type(TransactionTypeLookup.BankToWalletSend, ProcessingCodeConstants.PC5, false, true),
                Type(TransactionTypeLookup.PaymentRefund, 8, true, true),
                Type(TransactionTypeLookup.M2MRefundReceive, 9, true, false),
                Type(TransactionTypeLookup.M2MRefundSend, ProcessingCodeConstants.PC8, true, true),
                Type(TransactionTypeLookup.Refund, 11, true, true),
                Type(TransactionTypeLookup.QRPaymentPresentment, 6, false, false),
                Type(TransactionTypeLookup.CashOut, 28, false, true));

            // Each call of Setting pre-increments id, so the parameters get ids 1, 2, 3 and so on
            // in list order. Inserting a setting in the middle therefore renumbers every setting
            // after it.
            int id = 0;
            ConfParameter Setting(string name, string value) => new ConfParameter { Id = ++id, Name = name, Value = value };
            // Every value is stored as text: flags as "false", and the validity period as the
            // minutes count "15".
            modelBuilder.Entity<ConfParameter>().HasData(
                Setting(ConfParameterConstants.SecureHashEnabled, "false"),
                Setting(ConfParameterConstants.CheckBalanceForBACC, "false"),
                Setting(ConfParameterConstants.IsUseSignalR, "false"),
                Setting(ConfParameterConstants.IsValidityEnabled, "false"),
                Setting(ConfParameterConstants.TransactionValidityMinutes, "15"),
                Setting(ConfParameterConstants.EnableMultiRefund, "false"),
                Setting(ConfParameterConstants.PWMSSecretKey, "5A5A4E3ED6E1924081980EC504D8617F"),
                Setting(ConfParameterConstants.TerminalSecretKey, "C0FFEE1234567890ABCDEF0123456789"),
                Setting(ConfParameterConstants.RC5Key, "8E2D4F6A1B3C5D7E9F0A1B2C3D4E5F60"),
                Setting(ConfParameterConstants.RC4Key, "PWMSNotifyKey"),
                Setting(ConfParameterConstants.InvoiceCloudURL, "http://127.0.0.1:5090/InvoiceCloud/"),
                Setting(ConfParameterConstants.PayInterfaceURL, "http://127.0.0.1:5090/PayInterface/"),
                Setting(ConfParameterConstants.PushNotificationURL, "http://127.0.0.1:5090/Push"),
                Setting(ConfParameterConstants.PushNotificationKey, "push-service-key"),
                Setting(ConfParameterConstants.BankTimeZone, "Africa/Cairo"),
                Setting(ConfParameterConstants.SmtpPickupFolder, "Mails"));
        }
    }
}
