/*
 * A cube that forwards a payment confirmation to Invoice Cloud and copies the host's Success and
 * MWMessage into its response. ValidateRequest only records the internal request. Execute sends
 * the request with the communicator's own logging turned off. It then stores the exchange through
 * the cube's communication log, stamped with the request's local transaction time.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.CubeMessages.PayLink;
using Framework.Core;
using Newtonsoft.Json;
using SOLRANEX.HostsCommunicatorEngine;

namespace SOLRANEX.PayLinkManagement
{
    /// <summary>Confirms a payment of an order at Invoice Cloud.</summary>
    public class ConfirmPaymentOrderService : CubeOperationBase<ConfirmPaymentOrderReq, ConfirmPaymentOrderRes>
    {
        public override CommunicationLog FillCommunicationLogObj(ConfirmPaymentOrderReq request)
        {
            return new CommunicationLog { RequestDateTime = request.DateTimeLocalTrxn };
        }

        protected override void ValidateRequest(ConfirmPaymentOrderReq requestParameter)
        {
            FillInternalRequest(requestParameter);
        }

        protected override void Execute(ConfirmPaymentOrderReq requestParameter, ConfirmPaymentOrderRes responseParameter)
        {
            // The request goes to the host unchanged, so the recorded external request equals the
            // internal one.
            ExternalRequest = InternalRequest;
            ConfirmPaymentOrderRes confirmation = InvoiceCloudCommunicator.Instance.SendRequest<ConfirmPaymentOrderRes>(requestParameter,
                InvoiceCloudCommunicatorServices.ConfirmPaymentOrder, RequestLanguage, false);
            responseParameter.Success = confirmation.Success;
            responseParameter.MWMessage = confirmation.MWMessage;
            // Both response fields record this cube's response JSON, not the raw reply from the
            // host.
            ExternalResponse = InternalResponse = JsonConvert.SerializeObject(responseParameter);
            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out long communicationLogId);
        }
    }
}
