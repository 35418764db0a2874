// Stand-in for the outside hosts the cubes call, on one port: Invoice Cloud and Pay Interface
// (InvoiceCloud.cs), the phone push service and merchants' notify URLs (below: each prints what it
// receives and answers success).
using System;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Hosts
{
    public static class HostsProgram
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>The orders are read from the file given as --orders (orders.json beside the program when none).</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            InvoiceCloud.Map(app, app.Configuration["orders"] ?? Path.Combine(AppContext.BaseDirectory, "orders.json"));
            app.MapPost("/Push", (JsonElement push) =>
            {
                Console.WriteLine("push {0} [{1}]: {2}", push.GetProperty("Token"), push.GetProperty("Lang"), push.GetProperty("Message"));
                return new { Success = true };
            });
            app.MapPost("/Notify/{**path}", (string path, JsonElement notification) =>
            {
                Console.WriteLine("notify /{0}: {1}", path, notification.GetRawText());
                return Results.Ok(new { Success = true });
            });
            return app;
        }
    }
}
