/*
 * Exercises the payments API end to end. The API's Web API pipeline is built in memory from
 * WebApiConfig and called by relative URL through one static client, while card details go
 * straight to the gateway over HTTP, as a mobile app would. Each test first creates its own
 * checkout or token, so no test relies on another having run, even though the gateway keeps its
 * state between them. Both sides' bodies are parsed as JSON whatever the HTTP status, and the
 * assertions compare the API's fields with what the gateway was sent.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALNERO.mSDKApi.Tests
{
    // The API joined as the program joins it, in memory; the gateway is stubs/OppwaStub, started by test.sh.
    public class paymentsControllerTests
    {
        /// <summary>
        /// Base URL of the gateway, read from app settings; SubmitCard appends "checkouts/..." to
        /// it directly, so the value must end with a slash.
        /// </summary>
        static readonly string Gateway = ConfigurationManager.AppSettings["OppwaUrl_Test"];
        /// <summary>
        /// Built once for the whole class, so every test sends its requests through the same
        /// in-memory server.
        /// </summary>
        static readonly HttpClient Api = CreateApi();

        static HttpClient CreateApi()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // Finishes the configuration, attribute routes included, before any request is sent.
            config.EnsureInitialized();
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/msdkApi/") };
        }

        static JObject Get(string url)
        {
            // Blocks on .Result for both the send and the read, and parses the body without
            // checking the status code, so error answers are still read as JSON.
            return JObject.Parse(Api.GetAsync(url).Result.Content.ReadAsStringAsync().Result);
        }

        // The shopper's card submitted to the gateway, as the mobile SDK does it.
        static JObject SubmitCard(string checkoutId, string number)
        {
            // A separate client, because this call bypasses the API and goes over the network to
            // the gateway.
            var gateway = new HttpClient();
            // The gateway refuses requests without a non-empty bearer token and entityId,
            // answering 800.900.300.
            gateway.DefaultRequestHeaders.Add("Authorization", "Bearer test");
            // The expiry year is two years ahead so that the gateway's expiry check passes
            // whenever the test runs; the holder name comes back later as CardHolder.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["entityId"] = "test", ["paymentBrand"] = "VISA", ["card.number"] = number, ["card.holder"] = "Ana Perez",
                ["card.expiryMonth"] = "12", ["card.expiryYear"] = (DateTime.Now.Year + 2).ToString(), ["card.cvv"] = "123"
            });
            return JObject.Parse(gateway.PostAsync(Gateway + "checkouts/" + checkoutId + "/payment", form).Result.Content.ReadAsStringAsync().Result);
        }

        static string PaidCheckout()
        {
            // 4200000000000000 passes the Luhn check (doubled 4 gives 8, plus 2, sum 10), so this
            // returns the id of an approved 12.50 payment.
            return SubmitCard(Get("checkout/?Valor_Total=12.50").Value<string>("checkoutId"), "4200000000000000").Value<string>("id");
        }

        static string NewToken()
        {
            string checkoutId = Get("token_create/").Value<string>("checkoutId");
            SubmitCard(checkoutId, "5454545454545454");
            // The status must be read after the card is submitted, because the registration is
            // created by that submission.
            return Get("status/?checkoutId=" + checkoutId).Value<string>("RegistrationId");
        }

        [Fact]
        public void Checkout_CreatesCheckout()
        {
            JObject rsp = Get("checkout/?Valor_Total=12.50&ClienteEmail=a@b.ec&ClientePNombre=Ana");
            Assert.Equal("OK", rsp.Value<string>("CodRsp"));
            Assert.Equal("successfully created checkout", rsp.Value<string>("MsjRsp"));
            Assert.NotEmpty(rsp.Value<string>("checkoutId"));
        }

        [Fact]
        public void Status_IsPendingUntilCardIsSubmitted()
        {
            string checkoutId = Get("checkout/?Valor_Total=12.50").Value<string>("checkoutId");
            JObject pending = Get("status/?checkoutId=" + checkoutId);
            // With no card submitted yet, the gateway answers 000.200.000 (pending), which the API
            // reports as status "0".
            Assert.Equal("0", pending.Value<string>("ResultStatus"));
            Assert.Equal("000.200.000", pending.Value<string>("ResultCode"));

            SubmitCard(checkoutId, "4200000000000000");
            JObject paid = Get("status/?checkoutId=" + checkoutId);
            Assert.Equal("1", paid.Value<string>("ResultStatus"));
            Assert.Equal("000.000.000", paid.Value<string>("ResultCode"));
            // The BIN and last four digits are the first six and last four digits of
            // 4200000000000000.
            Assert.Equal("420000", paid.Value<string>("CardBin"));
            Assert.Equal("0000", paid.Value<string>("CardLast4"));
            Assert.Equal("Ana Perez", paid.Value<string>("CardHolder"));
            Assert.Equal("12.50", paid.Value<string>("DetailTotal"));
        }

        [Fact]
        public void TokenCreate_RegistersTheSubmittedCard()
        {
            JObject rsp = Get("token_create/");
            Assert.Equal("OK", rsp.Value<string>("CodRsp"));
            Assert.NotEmpty(rsp.Value<string>("checkoutId"));

            SubmitCard(rsp.Value<string>("checkoutId"), "5454545454545454");
            Assert.NotEmpty(Get("status/?checkoutId=" + rsp.Value<string>("checkoutId")).Value<string>("RegistrationId"));
        }

        [Fact]
        public void TokenPayment_PaysWithTheToken()
        {
            string token = NewToken();
            JObject rsp = Get("token_payment/?Token=" + token + "&Valor_Total=5.00");
            Assert.Equal("1", rsp.Value<string>("ResultStatus"));
            Assert.Equal(token, rsp.Value<string>("RegistrationId"));
            Assert.Equal("545454", rsp.Value<string>("CardBin"));
            Assert.Equal("5.00", rsp.Value<string>("DetailTotal"));
            // token + "%2Fx" is an id that no registration has, so the gateway's 100.150.200
            // description comes back as ResultDescription.
            Assert.Equal("registration does not exist", Get("token_payment/?Token=" + token + "%2Fx&Valor_Total=5.00").Value<string>("ResultDescription"));
        }

        [Fact]
        public void Find_GivesTheLastPaymentOfTheMerchantTransactionId()
        {
            string checkoutId = Get("checkout/?Valor_Total=12.50").Value<string>("checkoutId");
            // 4200000000000001 fails the Luhn check (1 + 8 + 2 = 11), so it is declined; both
            // attempts carry the checkout's merchantTransactionId, and find has to return the
            // later, approved one.
            Assert.Equal("800.100.151", SubmitCard(checkoutId, "4200000000000001")["result"].Value<string>("code"));
            JObject paid = SubmitCard(checkoutId, "4200000000000000");

            JObject rsp = Get("find/?merchantTransactionId=" + paid.Value<string>("merchantTransactionId"));
            Assert.Equal("OK", rsp.Value<string>("CodRsp"));
            Assert.Equal(paid.Value<string>("id"), rsp.Value<string>("ResultId"));
            Assert.Equal("1", rsp.Value<string>("ResultStatus"));
        }

        [Fact]
        public void Refund_RefundsUpToWhatIsLeft()
        {
            string paymentId = PaidCheckout();
            // Refunding 5.00 of 12.50 leaves 7.50 refundable.
            JObject refund = Get("refund/?id=" + paymentId + "&ValorTotal=5.00");
            Assert.Equal("1", refund.Value<string>("ResultStatus"));
            Assert.Equal("5.00", refund.Value<string>("DetailTotal"));

            JObject tooMuch = Get("refund/?id=" + paymentId + "&ValorTotal=8.00");
            // 8.00 exceeds the 7.50 that is left, so the gateway refuses it.
            Assert.Equal("0", tooMuch.Value<string>("ResultStatus"));
            Assert.Equal("cannot refund", tooMuch.Value<string>("ResultDescription"));
            Assert.Equal("cannot find transaction", Get("refund/?id=" + paymentId + "%2Fx&ValorTotal=1.00").Value<string>("ResultDescription"));
        }

        [Fact]
        public void TokenDelete_DeletesTheToken()
        {
            string token = NewToken();
            // An id is one segment of the gateway's path, slash and all.
            Assert.Equal("registration does not exist", Get("token_delete/?id=" + token + "%2Fx").Value<string>("MsjRsp"));
            Assert.Equal("OK", Get("token_delete/?id=" + token).Value<string>("CodRsp"));

            // Once the token is deleted, paying with it gets the same answer as an unknown token.
            JObject rsp = Get("token_payment/?Token=" + token + "&Valor_Total=5.00");
            Assert.Equal("0", rsp.Value<string>("ResultStatus"));
            Assert.Equal("registration does not exist", rsp.Value<string>("ResultDescription"));
        }

        [Fact]
        public void Errors_AnswerErWithTheGatewayDescription()
        {
            // Without Valor_Total, the gateway rejects the checkout with 200.300.404; the API
            // passes that description on and gives no checkoutId.
            JObject checkout = Get("checkout/?ClienteEmail=a@b.ec");
            Assert.Equal("ER", checkout.Value<string>("CodRsp"));
            Assert.Equal("invalid or missing parameter", checkout.Value<string>("MsjRsp"));
            Assert.Null(checkout.Value<string>("checkoutId"));

            // No payment has this merchantTransactionId, so the gateway answers 700.400.580.
            JObject find = Get("find/?merchantTransactionId=MSDK_unknown");
            Assert.Equal("ER", find.Value<string>("CodRsp"));
            Assert.Equal("cannot find transaction", find.Value<string>("MsjRsp"));
        }
    }
}
