/*
 * A synchronous JSON-over-HTTP client for external hosts. Each subclass names the setting that
 * holds its base URL and exposes a single instance. SendRequest appends the service name to that
 * URL and posts the request. It can store the exchange as a CommunicationLog, then rejects a
 * non-success status and deserializes the answer.
 */
using System;
using System.Net.Http;
using System.Text;
using Common.Constants;
using Common.DbPropertyLayer;
using Framework.Manager;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;

namespace SOLRANEX.HostsCommunicatorEngine
{
    /// <summary>Posts JSON to a host (its URL setting + the service name) and reads the answer.</summary>
    public abstract class HostCommunicator
    {
        /// <summary>
        /// Static in the base class, so every communicator shares this one client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        protected abstract string UrlSetting { get; }

        /// <param name="logCommunication">also store a communication log of the exchange</param>
        public TRes SendRequest<TRes>(object request, string service, CUBELang language, bool logCommunication = true)
        {
            // The base URL and service are joined by plain concatenation, so the base must already
            // end with a separator. A missing setting leaves only the service name.
            string url = SysConfigurationManager.GetConfParameterValue(UrlSetting) + service;
            string requestJson = JsonConvert.SerializeObject(request);
            // Blocks the calling thread until the response arrives.
            HttpResponseMessage response = client.PostAsync(url, new StringContent(requestJson, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            string responseJson = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The log is stored before the status check, so failed exchanges are also recorded
            // together with their response body.
            if (logCommunication)
            {
                CommunicationLogDBHelper.SaveCommunicationLog(new CommunicationLog
                {
                    CreatedDate = DateTime.Now, OperationName = service, ToContext = url, RequestLanguage = (int)language,
                    ExternalRequest = requestJson, ExternalResponse = responseJson
                });
            }
            // Throws HttpRequestException for a non-2xx status, after logging.
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<TRes>(responseJson);
        }
    }

    public class InvoiceCloudCommunicator : HostCommunicator
    {
        public static InvoiceCloudCommunicator Instance { get; } = new InvoiceCloudCommunicator();

        protected override string UrlSetting => ConfParameterConstants.InvoiceCloudURL;
    }

    public class PayInterfaceCommunicator : HostCommunicator
    {
        public static PayInterfaceCommunicator Instance { get; } = new PayInterfaceCommunicator();

        protected override string UrlSetting => ConfParameterConstants.PayInterfaceURL;
    }
}
