using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLRANEX.Tests
{
    /// <summary>Each test starts with the service and stubs/Hosts started as the README says, on a new database holding the example data.</summary>
    public abstract class ServiceTest : IDisposable
    {
        /// <summary>
        /// One fixed file shared by every test. Tests run one at a time (parallelization is off),
        /// so deleting it in the constructor never removes a database another test is still using.
        /// </summary>
        private static readonly string database = Path.Combine(Path.GetTempPath(), "solranex-tests.db");
        /// <summary>
        /// Static because Console.SetOut is process-wide. Both applications in this process print
        /// into this one writer, and each test clears it.
        /// </summary>
        private static readonly StringWriter hostOutput = new StringWriter();
        private static readonly HttpClient client = new HttpClient();
        private readonly WebApplication service, hosts;
        private readonly string serviceUrl;

        protected ServiceTest()
        {
            // Pooled connections from the previous test can hold the file open, which would block
            // File.Delete.
            SqliteConnection.ClearAllPools();
            File.Delete(database);
            // Set before the applications start, so everything they print is captured.
            Console.SetOut(hostOutput);
            hostOutput.GetStringBuilder().Clear();
            // Port 0 lets the system pick a free port; the address actually bound is read back
            // after start.
            service = Start(CubeWebManagement.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--ConnectionStrings:SOLRANEX=Data Source=" + database }), out serviceUrl);
            hosts = Start(global::Hosts.HostsProgram.Build(new[] { "--urls", "http://127.0.0.1:0" }), out string hostsUrl);
            Sql(File.ReadAllText("example-data.sql"));
            Sql($"UPDATE ConfParameter SET Value = replace(Value, 'http://127.0.0.1:5090', '{hostsUrl}'); UPDATE MerchantChannel SET NotifyURL = replace(NotifyURL, 'http://127.0.0.1:5090', '{hostsUrl}')");
        }

        private static WebApplication Start(WebApplication app, out string url)
        {
            // Urls holds the real bound port only once the application has started.
            app.StartAsync().GetAwaiter().GetResult();
            url = app.Urls.First();
            return app;
        }

        public void Dispose()
        {
            // Background jobs finish first, so none runs against a stopped service or the next
            // test's freshly deleted database.
            WaitForJobs();
            service.StopAsync().GetAwaiter().GetResult();
            hosts.StopAsync().GetAwaiter().GetResult();
        }

        protected JObject Post(string cube, object request)
        {
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            // Blocks on the call; a body that is not JSON makes JObject.Parse throw and fails the
            // test.
            return JObject.Parse(client.PostAsync(serviceUrl + "/PWMSManagement/" + cube, content).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Posts the requests at once, each from its own thread; answers the responses, or fails when they are not all answered in ten seconds.</summary>
        protected JObject[] PostAtOnce(string cube, int count, Func<int, object> request)
        {
            // LongRunning gives each post its own thread, so all requests are in flight together
            // rather than waiting for the thread pool to grow.
            var posts = Enumerable.Range(0, count).Select(i => Task.Factory.StartNew(() => Post(cube, request(i)), TaskCreationOptions.LongRunning)).ToArray();
            Assert.True(Task.WaitAll(posts, TimeSpan.FromSeconds(10)), "not all answered");
            return posts.Select(post => post.Result).ToArray();
        }

        /// <summary>Runs the statements; answers the first column of the first row.</summary>
        protected static string Sql(string sql)
        {
            using var connection = new SqliteConnection("Data Source=" + database);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // No row or a NULL value gives an empty string. Invariant culture keeps counts like
            // "1" in a fixed form.
            return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Waits until Hangfire has run every job enqueued so far.</summary>
        protected static void WaitForJobs()
        {
            var monitor = JobStorage.Current.GetMonitoringApi();
            // a job just fetched counts neither as enqueued nor as processing, so none must show twice in a row
            for (int i = 0, idle = 0; i < 200 && idle < 2; i++)
            {
                Thread.Sleep(50);
                // At most 200 polls of 50 ms (ten seconds), then it returns quietly even if jobs
                // remain.
                idle = monitor.EnqueuedCount("default") + monitor.ProcessingCount() > 0 ? 0 : idle + 1;
            }
        }

        /// <summary>What stubs/Hosts printed, once it holds the text (up to five seconds).</summary>
        protected static string HostOutput(string expected)
        {
            // 100 polls of 50 ms is the five seconds. The whole output is returned even if the
            // text never appears, leaving the failure to the caller's assertion.
            for (int i = 0; i < 100 && !hostOutput.ToString().Contains(expected); i++)
            {
                Thread.Sleep(50);
            }
            return hostOutput.ToString();
        }

        /// <summary>Turns the secure hash on; answers the hash of the data with the seeded PWMSSecretKey.</summary>
        protected static string SecureHashOn(string data)
        {
            Sql("UPDATE ConfParameter SET Value = 'true' WHERE Name = 'SecureHashEnabled'");
            return SOLRANEX.Security.SecureHash.GenerateSecureHash(data, Sql("SELECT Value FROM ConfParameter WHERE Name = 'PWMSSecretKey'"));
        }

        /// <summary>The error ticket in a response's MWMessage; fails when there is none.</summary>
        protected static long Ticket(JObject response)
        {
            // A missing MWMessage counts as empty, so it fails the assertion instead of throwing.
            var match = System.Text.RegularExpressions.Regex.Match((string)response["MWMessage"] ?? "", @"^Error ticket (\d+):");
            Assert.True(match.Success, "no error ticket in " + response);
            return long.Parse(match.Groups[1].Value);
        }
    }
}
