/*
 * Starts the web service. It sets the static connection string, creates the database if it is
 * absent and prepares the membership tables. It then sets Hangfire to in-memory storage, starts a
 * job server in the process and registers one POST endpoint per cube type. Order matters: the
 * connection string must be set before any context is created, and the storage must be configured
 * before the job server is built.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Common.Message.PWMSMessages;
using Framework.Core;
using Hangfire;
using Hangfire.InMemory;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using SOLRANEX.PWMSManagement;
using WebMatrix.WebData;

namespace SOLRANEX.CubeWebManagement
{
    /// <summary>The service: opens the database, runs Hangfire in the process and maps one POST route per cube.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Static, so every later new SOLRANEXDbContext() anywhere uses this connection string.
            SOLRANEXDbContext.ConnectionString = builder.Configuration.GetConnectionString("SOLRANEX");
            using (var db = new SOLRANEXDbContext())
            {
                // EnsureCreated builds the schema only when the database does not exist yet. It
                // neither applies migrations nor alters an existing schema.
                db.Database.EnsureCreated();
            }
            // With autoCreateTables set, the UserProfile table is created with these id and name
            // columns if it is missing.
            WebSecurity.InitializeDatabaseConnection(SOLRANEXDbContext.ConnectionString, "UserProfile", "UserId", "UserName", autoCreateTables: true);
            // Jobs held in memory are lost when the process restarts.
            GlobalConfiguration.Configuration.UseInMemoryStorage();
            var app = builder.Build();
            var jobServer = new BackgroundJobServer();
            // Disposing the server on shutdown stops its workers together with the host.
            app.Lifetime.ApplicationStopping.Register(jobServer.Dispose);

            Map<ExecuteWallet, WalletTrxnReq, WalletTrxnRes>(app);
            Map<CheckMerchantLimit, CheckMerchantLimitReq, CheckMerchantLimitRes>(app);
            Map<PushNotification, PushNotificationReq, PushNotificationRes>(app);
            Map<ValidatePassword, ValidatePasswordReq, ValidatePasswordRes>(app);
            Map<UnregisterMerchant, UnregisterWalletMerchantReq, UnregisterWalletMerchantRes>(app);
            return app;
        }

        /// <summary>POST /PWMSManagement/{cube}: the body (JSON, the message's own property names) to a new cube, its response back as JSON.</summary>
        private static void Map<TCube, TReq, TRes>(WebApplication app) where TCube : CubeOperationBase<TReq, TRes>, new() where TReq : new() where TRes : new()
        {
            // The route takes the cube's class name, for example /PWMSManagement/ExecuteWallet. A
            // new cube is created per request, so no instance state is shared between requests.
            app.MapPost("/PWMSManagement/" + typeof(TCube).Name, async (HttpContext context) =>
            {
                string body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
                // The synchronous operation runs on the thread pool. An empty body deserializes to
                // null, and that null is passed to the cube.
                TRes response = await Task.Run(() => new TCube().ExecuteOperation(JsonConvert.DeserializeObject<TReq>(body)));
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(response));
            });
        }
    }
}
