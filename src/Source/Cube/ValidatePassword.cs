using System.Transactions;
using Common.DbPropertyLayer;
using Common.Message.PWMSMessages;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using Common.Constants;
using Common.Exceptions;
using SOLRANEX.DBHelper;
using SOLRANEX.Utilities;
using SOLRANEX.Security;
using Newtonsoft.Json;
using WebMatrix.WebData;
using System.Web.Security;

namespace SOLRANEX.PWMSManagement
{
    public class ValidatePassword : ValidatePassword<ValidatePasswordReq, ValidatePasswordRes>
    {
    }
}
