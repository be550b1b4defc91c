/*
 * Starts one A90DeviceService for the whole class and posts JSON to it. Each test checks the
 * status and body of the answer and, through Stand.LastRequest, what reached the terminal. Post
 * blocks on each request, so the cancel test runs its transaction on another task and waits for
 * the terminal to see it before cancelling.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MeldeTor;
using Xunit;

namespace Tests
{
    // The service as Program.cs starts it, over real HTTP on localhost:9000.
    public class ServiceTests
    {
        private static readonly A90DeviceService service = Start();
        private static readonly HttpClient http = new HttpClient();

        private static A90DeviceService Start()
        {
            A90DeviceService s = new A90DeviceService();
            s.Start();
            return s;
        }

        private static (HttpStatusCode, JsonElement) Post(string path, string body)
        {
            // Reads the static field so the service has started before the first request.
            _ = service;
            _ = Stand.Terminal;
            HttpResponseMessage response = http.PostAsync("http://localhost:9000" + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return (response.StatusCode, JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement);
        }

        [Fact]
        public void TransactionAnswersTheResponseWithItsReceipt()
        {
            var (status, json) = Post("/transaction", "{\"address\":\"127.0.0.1\",\"msg_id\":\"PUR\",\"ecr_no\":\"3\",\"ecr_receipt_no\":\"51\",\"amount\":2550,\"bill_no\":\"998877\",\"field1\":\"A\"}");

            Assert.Equal(HttpStatusCode.OK, status);
            // Receipt 51 comes back padded to ten digits, and the integer amount 2550 is shown as
            // 25.50 in both languages.
            Assert.Equal("0000000051", json.GetProperty("ecr_receipt_no").GetString());
            Assert.Equal("000", json.GetProperty("response_code").GetString());
            JsonElement receipt = json.GetProperty("receipt");
            Assert.Equal("25.50 ريال", receipt.GetProperty("TransAmount_AR").GetString());
            Assert.Equal("SAR 25.50", receipt.GetProperty("TransAmount_EN").GetString());
            Assert.Equal("RETAILER COPY", receipt.GetProperty("Retailer_EN").GetString());
            // The bill number sits at the end of the custom data in the request sent.
            Assert.EndsWith(";01100106998877", Stand.LastRequest());
        }

        [Fact]
        public void CheckAnswersTheTid()
        {
            var (status, json) = Post("/check", "{\"address\":\"127.0.0.1\"}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(json.GetProperty("connected").GetBoolean());
            Assert.Equal("1234567890123456", json.GetProperty("tid").GetString());
        }

        [Fact]
        public async Task CancelEndsTheRunningTransactionWithCan()
        {
            Task<(HttpStatusCode, JsonElement)> transaction = Task.Run(() => Post("/transaction", "{\"address\":\"127.0.0.1\",\"msg_id\":\"PUR\",\"ecr_no\":\"3\",\"ecr_receipt_no\":\"52\",\"amount\":\"100\",\"field1\":\"E\"}"));
            while (Stand.LastRequest()?.Contains(";0000000052;") != true) Thread.Sleep(20);
            Thread.Sleep(200);

            Assert.Equal(HttpStatusCode.OK, Post("/cancel", "").Item1);
            // The cancelled transaction itself answers with msg_id CAN.
            Assert.Equal("CAN", (await transaction).Item2.GetProperty("msg_id").GetString());
        }

        [Fact]
        public void BadRequestsAreRefusedWithoutCallingEcrlib()
        {
            string last = Stand.LastRequest();

            // A body with no address and a body that is not JSON both get 400.
            Assert.Equal(HttpStatusCode.BadRequest, Post("/transaction", "{\"msg_id\":\"PUR\",\"amount\":\"100\"}").Item1);
            Assert.Equal(HttpStatusCode.BadRequest, Post("/transaction", "not json").Item1);
            // An unchanged last request shows that neither bad body reached the terminal.
            Assert.Equal(last, Stand.LastRequest());
        }
    }
}
