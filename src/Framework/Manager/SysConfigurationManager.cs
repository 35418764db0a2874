/*
 * Reads named settings from ConfParameter rows, opening a new context on each call. Boolean and
 * per-bank helpers are built on that lookup.
 */
using System.Linq;
using Common.Constants;
using SOLRANEX.DBHelper;

namespace Framework.Manager
{
    /// <summary>Settings are ConfParameter rows; a bank's own row wins over the row without a bank.</summary>
    public static class SysConfigurationManager
    {
        public static string GetConfParameterValue(string name, long? bankId = null)
        {
            using var db = new SOLRANEXDbContext();
            // Sorting on BankId == null puts false first, so the bank's own row comes before the
            // shared row. An unknown name yields null.
            return db.ConfParameter.Where(x => x.Name == name && (x.BankId == null || x.BankId == bankId))
                .OrderBy(x => x.BankId == null).Select(x => x.Value).FirstOrDefault();
        }

        public static bool GetConfParamBool(string name, long? bankId = null)
        {
            // A missing or unparsable value yields false. bool.TryParse ignores case, so "True"
            // and "true" both parse as true.
            bool.TryParse(GetConfParameterValue(name, bankId), out bool value);
            return value;
        }

        public static bool EnableMultiRefundTransactionPerBank(long bankId)
        {
            return GetConfParamBool(ConfParameterConstants.EnableMultiRefund, bankId);
        }
    }
}
