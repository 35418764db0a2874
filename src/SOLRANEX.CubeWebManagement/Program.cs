using System.IO;
using System.Text;
using System.Threading.Tasks;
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
            SOLRANEXDbContext.ConnectionString = builder.Configuration.GetConnectionString("SOLRANEX");
            using (var db = new SOLRANEXDbContext())
            {
                db.Database.EnsureCreated();
            }
            WebSecurity.InitializeDatabaseConnection(SOLRANEXDbContext.ConnectionString, "UserProfile", "UserId", "UserName", autoCreateTables: true);
            GlobalConfiguration.Configuration.UseInMemoryStorage();
            var app = builder.Build();
            var jobServer = new BackgroundJobServer();
            app.Lifetime.ApplicationStopping.Register(jobServer.Dispose);

            Map<ExecuteWallet, Common.Message.PWMSMessages.WalletTrxnReq>(app, nameof(ExecuteWallet), (cube, req) => cube.ExecuteOperation(req));
            Map<CheckMerchantLimit, Common.Message.PWMSMessages.CheckMerchantLimitReq>(app, nameof(CheckMerchantLimit), (cube, req) => cube.ExecuteOperation(req));
            Map<PushNotification, Common.Message.PWMSMessages.PushNotificationReq>(app, nameof(PushNotification), (cube, req) => cube.ExecuteOperation(req));
            Map<ValidatePassword, Common.Message.PWMSMessages.ValidatePasswordReq>(app, nameof(ValidatePassword), (cube, req) => cube.ExecuteOperation(req));
            Map<UnregisterMerchant, Common.Message.PWMSMessages.UnregisterWalletMerchantReq>(app, nameof(UnregisterMerchant), (cube, req) => cube.ExecuteOperation(req));
            return app;
        }

        /// <summary>POST /PWMSManagement/{name}: the body (JSON, the message's own property names) to a new cube, its response back as JSON.</summary>
        private static void Map<TCube, TReq>(WebApplication app, string name, System.Func<TCube, TReq, object> execute) where TCube : new()
        {
            app.MapPost("/PWMSManagement/" + name, async (HttpContext context) =>
            {
                string body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
                object response = await Task.Run(() => execute(new TCube(), JsonConvert.DeserializeObject<TReq>(body)));
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(response));
            });
        }
    }
}
