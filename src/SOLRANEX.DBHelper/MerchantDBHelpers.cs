/*
 * Static data-access helpers over SOLRANEXDbContext for merchants, terminals, the links between
 * them, wallet accounts, user profiles, audits and logs. Each call opens and disposes its own
 * context, and the helpers that write save before they return. The single-row lookups return null
 * when no row matches.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace SOLRANEX.DBHelper
{
    public static class MerchantDBHelper
    {
        /// <param name="activeOnly">leaves out inactive merchants</param>
        public static Merchant GetMerchantByMerchantId(decimal merchantId, bool activeOnly = true)
        {
            using var db = new SOLRANEXDbContext();
            // With activeOnly false the IsActive test is always satisfied, so inactive merchants
            // match too. There is no ordering, so if several rows match, which one is returned is
            // not defined.
            return db.Merchant.FirstOrDefault(x => x.MerchantId == merchantId && (x.IsActive || !activeOnly));
        }

        /// <param name="activeOnly">leaves out inactive merchants</param>
        public static Merchant GetMerchant(int merchantRefId, bool activeOnly = true)
        {
            using var db = new SOLRANEXDbContext();
            return db.Merchant.FirstOrDefault(x => x.MerchantRefId == merchantRefId && (x.IsActive || !activeOnly));
        }

        public static MerchantChannel GetMerchantChannel(int merchantRefId)
        {
            using var db = new SOLRANEXDbContext();
            // There is no ordering, so a merchant with several channels returns an undefined one.
            return db.MerchantChannel.FirstOrDefault(x => x.MerchantRefId == merchantRefId);
        }
    }

    public static class TerminalDBHelper
    {
        public static Terminal GetTerminalByTerminalId(decimal terminalId)
        {
            using var db = new SOLRANEXDbContext();
            return db.Terminal.FirstOrDefault(x => x.TerminalId == terminalId);
        }

        /// <summary>Removes the terminal's link to the merchant, and the terminal once nothing links it.</summary>
        public static void DeleteDigitalQRTerminal(int merchantRefId, int nodeId)
        {
            using var db = new SOLRANEXDbContext();
            // The removal is only staged until SaveChanges. The check below still sees these rows
            // in the store, which is why it excludes this merchant's own links.
            db.TerminalMerchant.RemoveRange(db.TerminalMerchant.Where(x => x.NodeId == nodeId && x.MerchantRefId == merchantRefId));
            if (!db.TerminalMerchant.Any(x => x.NodeId == nodeId && x.MerchantRefId != merchantRefId))
            {
                // Every terminal row on the node is removed. Both deletions are committed together
                // by the single SaveChanges.
                db.Terminal.RemoveRange(db.Terminal.Where(x => x.NodeId == nodeId));
            }
            db.SaveChanges();
        }
    }

    public static class TerminalMerchantDBHelper
    {
        /// <summary>The terminal's link to the merchant or to one of its branches.</summary>
        public static TerminalMerchant GetTerminalMerchantByNodeId(int nodeId, int merchantRefId)
        {
            using var db = new SOLRANEXDbContext();
            // This query is not run here. It is composed into the next query as a subquery, so the
            // lookup takes one database round trip.
            var branches = db.Merchant.Where(x => x.ParentMerchantRefId == merchantRefId).Select(x => x.MerchantRefId);
            // Sorting on MerchantRefId != merchantRefId puts false first, so the merchant's own
            // link wins over a branch link. Among branch links the order is not defined.
            return db.TerminalMerchant.Where(x => x.NodeId == nodeId && (x.MerchantRefId == merchantRefId || branches.Contains(x.MerchantRefId)))
                .OrderBy(x => x.MerchantRefId != merchantRefId).FirstOrDefault();
        }

        public static List<TerminalMerchant> GetTerminalMerchantByNodeId(int nodeId)
        {
            using var db = new SOLRANEXDbContext();
            // All links on the node, for every merchant.
            return db.TerminalMerchant.Where(x => x.NodeId == nodeId).ToList();
        }
    }

    public static class WalletAccountDBHelper
    {
        public static WalletAccount GetWalletAccountById(long id)
        {
            using var db = new SOLRANEXDbContext();
            // Returns null when no account has this key.
            return db.WalletAccount.Find(id);
        }
    }

    public static class UserProfileDBHelper
    {
        public static List<UserProfile> GetMerchantUserProfiles(int merchantRefId)
        {
            using var db = new SOLRANEXDbContext();
            return db.UserProfile.Where(x => x.MerchantRefId == merchantRefId).ToList();
        }

        public static List<UserProfile> GetTerminalUserProfiles(int nodeId)
        {
            using var db = new SOLRANEXDbContext();
            return db.UserProfile.Where(x => x.TerminalNodeId == nodeId).ToList();
        }
    }

    public static class AuditsDBHelper
    {
        public static int SaveAudit(Audit audit)
        {
            using var db = new SOLRANEXDbContext();
            db.Audit.Add(audit);
            db.SaveChanges();
            // Read after SaveChanges, so the id holds the key the store assigned.
            return audit.Id;
        }
    }

    public static class AuditActionLogDBHelper
    {
        public static void SaveAuditActionLog(AuditactionLog auditActionLog)
        {
            using var db = new SOLRANEXDbContext();
            db.AuditactionLog.Add(auditActionLog);
            db.SaveChanges();
        }
    }
}

namespace SOLRANEX.DBHelper
{
    public static class CommunicationLogDBHelper
    {
        public static long SaveCommunicationLog(CommunicationLog log)
        {
            // Passes the log's own Id as the second argument. SaveExceptionLog below always passes
            // 0.
            return TransactionDBHelper.Save(log, log.Id, x => x.Id);
        }

        public static long SaveExceptionLog(ExceptionLog log)
        {
            return TransactionDBHelper.Save(log, 0, x => x.Id);
        }
    }
}
