/*
 * Builds audit diffs for a merchant save. The caller first stores the current request through
 * FillCurrentDataForAuditFromRequest. GetChangingForAudit then compares each public WalletAccount
 * property between that stored data and the new request. Without the first call, every non-null
 * new value shows up as a change.
 */
using System.Collections.Generic;
using System.Reflection;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.MerchantMessages;

namespace SOLRANEX.MerchantManagement
{
    /// <summary>The audit side of saving a merchant: what its wallet account was and what changes.</summary>
    public class SaveMerchant
    {
        private SaveMerchantReq currentData;

        public PipelineActions PipelineAction { get; set; }
        public PipelineOperations PipelineOperation { get; set; }

        public void FillCurrentDataForAuditFromRequest(SaveMerchantReq request)
        {
            currentData = request;
        }

        /// <summary>The wallet account's fields whose value differs between the current data and the new request.</summary>
        public List<AuditFieldChange> GetChangingForAudit(SaveMerchantReq newRequest, bool isApproval, object pipelineData)
        {
            var changes = new List<AuditFieldChange>();
            foreach (PropertyInfo property in typeof(WalletAccount).GetProperties())
            {
                // A missing account on either side makes all of its properties null. A newly added
                // account therefore lists each of its non-null fields with Old set to null.
                object oldValue = currentData?.MerchantWalletAccount == null ? null : property.GetValue(currentData.MerchantWalletAccount);
                object newValue = newRequest?.MerchantWalletAccount == null ? null : property.GetValue(newRequest.MerchantWalletAccount);
                // Equals compares the values themselves, so boxed equal numbers match. Distinct
                // instances of reference types that do not override Equals count as changed.
                if (!Equals(oldValue, newValue))
                {
                    // Values are stored as their ToString text, and null stays null.
                    changes.Add(new AuditFieldChange { Name = property.Name, Old = oldValue?.ToString(), New = newValue?.ToString() });
                }
            }
            return changes;
        }
    }

    public class AuditFieldChange
    {
        public string Name { get; set; }
        public string Old { get; set; }
        public string New { get; set; }
    }
}
