using Common.Message.PWMSMessages;

namespace SOLRANEX.PWMSManagement
{
    public class UnregisterMerchant : UnregisterMerchant<UnregisterWalletMerchantReq, UnregisterWalletMerchantRes>
    {

    }
}
