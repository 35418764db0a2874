// Stand-in for Invoice Cloud (order inquiry, order details, status change and payment confirmation)
// and Pay Interface (CheckStatus), on payment orders read at start from a JSON file and kept in memory.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace Hosts
{
    public class Order
    {
        public long Id { get; set; }
        public string POID { get; set; }
        /// <summary>0 new, 1 paid, 2 cancelled, 3 expired, 4 rejected, 5 partially paid.</summary>
        public int OrderStatus { get; set; }
        public int MaxNumberOfPayment { get; set; }
        public int NumberOfPayment { get; set; }
    }

    public static class InvoiceCloud
    {
        private const int Paid = 1, PartiallyPaid = 5;

        public static void Map(WebApplication app, string ordersFile)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            List<Order> orders = JsonSerializer.Deserialize<List<Order>>(File.ReadAllText(ordersFile), options);
            Order Find(string key) => orders.FirstOrDefault(x => x.Id.ToString() == key || x.POID == key);

            app.MapPost("/InvoiceCloud/{service}", (string service, JsonElement request) =>
            {
                lock (orders)
                {
                    switch (service)
                    {
                        case "OrderDetailsInq":
                        case "OrderDetails":
                            long orderId = request.GetProperty("OrderId").GetInt64();
                            Order order = Find(orderId > 0 ? orderId.ToString() : request.GetProperty("POID").GetString());
                            return order == null ? new { Success = false } : (object)new { Success = true, order.Id, order.OrderStatus, order.MaxNumberOfPayment, order.NumberOfPayment };
                        case "CancelPaymentOrder":
                            order = Find(request.GetProperty("OrderId").GetInt64().ToString());
                            if (order != null) order.OrderStatus = request.GetProperty("Status").GetInt32();
                            return new { Success = order != null, Message = order == null ? "Order not found" : "Order status changed" };
                        case "ConfirmPaymentOrder":
                            order = Find(request.GetProperty("OrderId").GetString());
                            if (order != null) order.OrderStatus = ++order.NumberOfPayment >= order.MaxNumberOfPayment ? Paid : PartiallyPaid;
                            return new { Success = order != null, MWMessage = order == null ? "Order not found" : "Payment confirmed" };
                        default:
                            return new { Success = false, Message = "Unknown service " + service };
                    }
                }
            });
            app.MapPost("/PayInterface/CheckStatus", (JsonElement request) =>
            {
                lock (orders)
                {
                    Order order = Find(request.GetProperty("OrderKey").GetString());
                    return new { Success = order != null, OrderStatus = order?.OrderStatus ?? 0 };
                }
            });
        }
    }
}
