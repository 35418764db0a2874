/*
 * Static data-access helpers in which each call opens its own SOLRANEXDbContext and disposes it
 * before returning, so nothing stays tracked between calls. Inserts and full updates go through
 * TransactionDBHelper.Save, which inserts when the given key is 0 and updates otherwise, then
 * returns the key read back from the entity. The reported-state and refund running-debit changes
 * use ExecuteUpdate instead, which runs one UPDATE statement in the database without loading rows.
 * SaveNotification turns a duplicate insert caught by the unique PWMS index into the code -30.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.Framework.core;
using Microsoft.EntityFrameworkCore;

namespace SOLRANEX.DBHelper
{
    public static class TransactionDBHelper
    {
        public static List<Transaction> GetTransactionsByExternalReceiptNumber(string referenceNumber)
        {
            using var db = new SOLRANEXDbContext();
            // Returns every row with that external receipt number in ID order, so the two legs of
            // a merchant-to-merchant transfer come back in the order they were stored; the list is
            // empty when none match.
            return db.Transaction.Where(x => x.ExternalReceiptNo == referenceNumber).OrderBy(x => x.ID).ToList();
        }

        /// <summary>Inserts a new transaction or updates a stored one; returns its id.</summary>
        public static long SaveTransaction(Transaction transaction)
        {
            // Passing the current ID as the key makes a transaction with ID 0 an insert, and the
            // database-generated ID is then read back.
            return Save(transaction, transaction.ID, x => x.ID);
        }

        /// <summary>The amounts of the refunds that point at the transaction.</summary>
        public static decimal GetTotalAmountRefundForTransaction(long originalTxnId)
        {
            using var db = new SOLRANEXDbContext();
            // A null Amount counts as 0, and AsEnumerable adds the amounts in memory. Refunds of
            // 4000 and 1000 give 5000, and a transaction with no refunds gives 0.
            return db.Transaction.Where(x => x.OriginalTxnId == originalTxnId).Select(x => x.Amount ?? 0).AsEnumerable().Sum();
        }

        public static void UpdateTransactionReportedState(long id, int reportedState)
        {
            using var db = new SOLRANEXDbContext();
            // Runs directly as an UPDATE, bypassing change tracking; an unknown id updates no row
            // and raises no error.
            db.Transaction.Where(x => x.ID == id).ExecuteUpdate(s => s.SetProperty(x => x.Reported, reportedState));
        }

        /// <summary>Adds the entity when its key is 0, else updates it.</summary>
        internal static long Save<TEntity>(TEntity entity, long key, System.Func<TEntity, long> getKey) where TEntity : class
        {
            using var db = new SOLRANEXDbContext();
            // Add makes EF insert the row and fill in a generated key. Update marks every property
            // as modified, so an entity passed with a non-zero key overwrites all stored columns
            // with its values, including ones left at defaults.
            if (key == 0) db.Add(entity);
            else db.Update(entity);
            db.SaveChanges();
            // Read after SaveChanges, so for an insert this returns the key the database
            // generated.
            return getKey(entity);
        }
    }

    public static class QROrderDBHelper
    {
        public static QROrder GetQROrder(long id)
        {
            using var db = new SOLRANEXDbContext();
            // Looks up by primary key and gives null when no order has that id.
            return db.QROrder.Find(id);
        }

        public static QROrder GetQROrderByPWMSTxnId(long pwmsTxnId)
        {
            using var db = new SOLRANEXDbContext();
            return db.QROrder.FirstOrDefault(x => x.PWMSTxnId == pwmsTxnId);
        }

        public static long SaveQROrder(QROrder qrOrder)
        {
            return TransactionDBHelper.Save(qrOrder, qrOrder.Id, x => x.Id);
        }
    }

    public static class UserNotificationDBHelper
    {
        public static UserNotification GetUserNotification(long pwmsTxnId)
        {
            return GetUserNotification(null, pwmsTxnId);
        }

        public static UserNotification GetUserNotification(long? txnId, long? pwmsTxnid)
        {
            using var db = new SOLRANEXDbContext();
            // A null argument drops its condition, so (null, 9003) finds the notification of PWMS
            // transaction 9003; with both null, the first row of the table is returned.
            return db.UserNotification.FirstOrDefault(x => (txnId == null || x.TransId == txnId) && (pwmsTxnid == null || x.PWMSTransId == pwmsTxnid));
        }

        /// <summary>Inserts a new notification or updates a stored one; returns its id, or -30 when a
        /// notification of the same PWMS transaction is already stored.</summary>
        public static long SaveNotification(UserNotification notification)
        {
            try
            {
                return TransactionDBHelper.Save(notification, notification.Id, x => x.Id);
            }
            catch (DbUpdateException) when (notification.Id == 0 && notification.PWMSTransId != null && GetUserNotification(notification.PWMSTransId.Value) != null)
            {
                return -30;
            }
        }
    }

    public static class RefundShadowBalanceDBHelper
    {
        public static void RefundShadowBalanceInsert(RefundShadowBalance refundShadowBalance)
        {
            // Passes 0 as the key whatever the entity's Id is, so this always inserts; the same
            // holds for the refund details and fee helpers below.
            TransactionDBHelper.Save(refundShadowBalance, 0, x => x.Id);
        }

        /// <summary>Adds the refund to the original transaction's running debit and count.</summary>
        public static void UpdateRefundShadowBalance(RefundShadowBalanceReq request)
        {
            using var db = new SOLRANEXDbContext();
            // The addition happens inside the UPDATE statement, so each refund adds to the stored
            // value rather than to one read earlier. Starting from 0 and 0, a refund of 4000
            // leaves 4000 and 1. A TxnId without a row changes nothing.
            db.RefundShadowBalance.Where(x => x.TxnId == request.TxnId).ExecuteUpdate(s => s
                .SetProperty(x => x.RunningDR, x => x.RunningDR + request.RefundTrxnAmount)
                .SetProperty(x => x.RunningDRCount, x => x.RunningDRCount + 1));
        }
    }

    public static class RefundTransactionDetailsDBHelper
    {
        public static void SaveRefundTransactionDetails(RefundTransactionDetails details)
        {
            TransactionDBHelper.Save(details, 0, x => x.Id);
        }
    }

    public static class TransactionFeeDBHelper
    {
        public static void SaveTransactionFee(TransactionFee transactionFee)
        {
            TransactionDBHelper.Save(transactionFee, 0, x => x.Id);
        }
    }

    public static class AMSTransactionsDBHelper
    {
        public static AMSTransaction GetAMSTransactionByTxnId(long txnId)
        {
            using var db = new SOLRANEXDbContext();
            // Gives the first AMS row of the transaction, or null when none exists.
            return db.AMSTransaction.FirstOrDefault(x => x.TxnId == txnId);
        }
    }
}
