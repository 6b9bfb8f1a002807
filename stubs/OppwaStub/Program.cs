// Stand-in of the OPPWA payment gateway for local runs and tests; it is not the real gateway.
// It answers what JALNERO.mSDKApi's paymentsController calls, plus the mobile SDK's card
// submission (POST v1/checkouts/{id}/payment), computing every answer from what it is sent
// and keeping its state in memory. Run: mono OppwaStub.exe [http://127.0.0.1:8089/]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace OppwaStub
{
    class Program
    {
        static readonly Dictionary<string, NameValueCollection> checkouts = new Dictionary<string, NameValueCollection>();
        static readonly Dictionary<string, JObject> checkoutPayments = new Dictionary<string, JObject>();
        static readonly Dictionary<string, JObject> registrations = new Dictionary<string, JObject>();
        static readonly List<JObject> payments = new List<JObject>();

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8089/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("OPPWA stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                JObject answer;
                try
                {
                    answer = Handle(context.Request);
                }
                catch (Exception ex)
                {
                    answer = Result("800.900.100", ex.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = answer["result"]["code"].ToString().StartsWith("000.") ? 200 : 400;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static JObject Handle(HttpListenerRequest request)
        {
            NameValueCollection form = request.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())
                : request.QueryString;
            string auth = request.Headers["Authorization"] ?? "";
            // Here any non-empty bearer token and entityId are accepted, whereas the real OPPWA
            // gateway checks both against the merchant's issued credentials and refuses unknown
            // ones.
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim() == "" || string.IsNullOrEmpty(form["entityId"]))
                return Result("800.900.300", "invalid authentication information");

            // The path as sent, so that an escaped slash stays inside its segment.
            string[] path = request.RawUrl.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string route = request.HttpMethod + " " + string.Join("/", path.Select((part, i) => i == 2 ? "{id}" : part));
            string id = path.Length > 2 ? path[2] : null;
            switch (route)
            {
                case "POST v1/checkouts": return CreateCheckout(form);
                case "POST v1/checkouts/{id}/payment": return SubmitCard(id, form);
                case "GET v1/checkouts/{id}/payment": return CheckoutPayment(id);
                case "POST v1/registrations/{id}/payments": return PayWithRegistration(id, form);
                case "DELETE v1/registrations/{id}": return DeleteRegistration(id);
                case "GET v1/query": return Query(form["merchantTransactionId"]);
                case "POST v1/payments/{id}": return Refund(id, form);
                default: return InvalidParameter();
            }
        }

        static JObject CreateCheckout(NameValueCollection form)
        {
            if (form["createRegistration"] != "true"
                && (form["paymentType"] != "DB" || !IsAmount(form["amount"]) || string.IsNullOrEmpty(form["currency"])))
                return InvalidParameter();
            string id = NewId();
            checkouts[id] = new NameValueCollection(form);
            JObject answer = Result("000.200.100", "successfully created checkout");
            answer["id"] = id;
            return answer;
        }

        static JObject SubmitCard(string id, NameValueCollection form)
        {
            NameValueCollection checkout;
            if (!checkouts.TryGetValue(id, out checkout))
                return InvalidParameter();
            string number = form["card.number"] ?? "";
            var card = new JObject
            {
                ["bin"] = number.Length >= 6 ? number.Substring(0, 6) : number,
                ["last4Digits"] = number.Length >= 4 ? number.Substring(number.Length - 4) : number,
                ["holder"] = form["card.holder"]
            };
            bool valid = Luhn(number) && NotExpired(form["card.expiryMonth"], form["card.expiryYear"]);
            string registrationId = valid && checkout["createRegistration"] == "true" ? NewId() : null;
            JObject payment = Payment(valid ? "000.000.000" : "800.100.151",
                valid ? "Transaction succeeded" : "transaction declined (invalid card)",
                "DB", checkout["amount"], checkout["currency"], checkout["merchantTransactionId"], form["paymentBrand"], card,
                registrationId);
            if (registrationId != null)
                registrations[registrationId] = payment;
            checkoutPayments[id] = payment;
            return payment;
        }

        static JObject CheckoutPayment(string id)
        {
            if (!checkouts.ContainsKey(id))
                return InvalidParameter();
            JObject payment;
            return checkoutPayments.TryGetValue(id, out payment) ? payment : Result("000.200.000", "transaction pending");
        }

        static JObject PayWithRegistration(string id, NameValueCollection form)
        {
            JObject registration;
            if (!registrations.TryGetValue(id, out registration))
                return Result("100.150.200", "registration does not exist");
            if (!IsAmount(form["amount"]))
                return InvalidParameter();
            return Payment("000.000.000", "Transaction succeeded", "DB", form["amount"], form["currency"],
                form["merchantTransactionId"], registration["paymentBrand"].ToString(), (JObject)registration["card"], id);
        }

        static JObject DeleteRegistration(string id)
        {
            if (!registrations.Remove(id))
                return Result("100.150.200", "registration does not exist");
            JObject answer = Result("000.100.112", "Request successfully processed in 'Merchant in Connector Test Mode'");
            answer["id"] = NewId();
            return answer;
        }

        static JObject Query(string merchantTransactionId)
        {
            List<JObject> found = payments
                .Where(p => !string.IsNullOrEmpty(merchantTransactionId) && p["merchantTransactionId"].ToString() == merchantTransactionId)
                .ToList();
            if (found.Count == 0)
                return Result("700.400.580", "cannot find transaction");
            JObject answer = Result("000.000.100", "successful request");
            answer["payments"] = new JArray(found);
            return answer;
        }

        static JObject Refund(string id, NameValueCollection form)
        {
            JObject original = payments.FirstOrDefault(p => p["id"].ToString() == id);
            if (original == null)
                return Result("700.400.580", "cannot find transaction");
            if (form["paymentType"] != "RF" || !IsAmount(form["amount"]))
                return InvalidParameter();
            decimal left = 0;
            if (original["paymentType"].ToString() == "DB" && original["result"]["code"].ToString() == "000.000.000" && IsAmount(original["amount"].ToString()))
                left = Amount(original["amount"].ToString())
                    - payments.Where(p => p["referencedId"]?.ToString() == id).Sum(p => Amount(p["amount"].ToString()));
            if (Amount(form["amount"]) > left)
                return Result("700.400.200", "cannot refund");
            JObject refund = Payment("000.000.000", "Transaction succeeded", "RF", form["amount"], original["currency"].ToString(),
                original["merchantTransactionId"].ToString(), original["paymentBrand"].ToString(), (JObject)original["card"], null);
            refund["referencedId"] = id;
            return refund;
        }

        static JObject Payment(string code, string description, string paymentType, string amount, string currency,
            string merchantTransactionId, string brand, JObject card, string registrationId)
        {
            bool approved = code == "000.000.000";
            string number = (payments.Count + 1).ToString("D6");
            JObject payment = Result(code, description);
            payment["id"] = NewId();
            payment["paymentType"] = paymentType;
            payment["paymentBrand"] = brand ?? "";
            payment["amount"] = amount ?? "";
            payment["currency"] = currency ?? "";
            payment["merchantTransactionId"] = merchantTransactionId ?? "";
            if (registrationId != null)
                payment["registrationId"] = registrationId;
            payment["card"] = card;
            payment["resultDetails"] = new JObject
            {
                ["AcquirerCode"] = approved ? "00" : "05",
                ["Response"] = approved ? "00" : "05",
                ["AuthCode"] = approved ? number : "",
                ["BatchNo"] = DateTime.Now.ToString("yyyyMMdd"),
                ["ReferenceNo"] = number,
                ["ExtendedDescription"] = description,
                ["Interest"] = "0.00",
                ["TotalAmount"] = amount ?? ""
            };
            payments.Add(payment);
            return payment;
        }

        static JObject Result(string code, string description)
        {
            return new JObject { ["result"] = new JObject { ["code"] = code, ["description"] = description } };
        }

        static JObject InvalidParameter()
        {
            return Result("200.300.404", "invalid or missing parameter");
        }

        static string NewId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        static bool IsAmount(string value)
        {
            return value != null && Regex.IsMatch(value, @"^\d{1,10}\.\d{2}$");
        }

        static decimal Amount(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        static bool Luhn(string number)
        {
            if (!Regex.IsMatch(number, @"^\d{12,19}$"))
                return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return sum % 10 == 0;
        }

        static bool NotExpired(string month, string year)
        {
            int m, y;
            return int.TryParse(month, out m) && int.TryParse(year, out y) && m >= 1 && m <= 12 && y >= 1
                && new DateTime(y, m, 1).AddMonths(1) > DateTime.Today;
        }
    }
}
