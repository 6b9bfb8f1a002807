/*
 * Exposes GET endpoints under msdkApi that pass a mobile client's query-string values to the
 * payment gateway's REST API and reduce its JSON reply to a small response object. Each action
 * takes the same path: force TLS 1.2, pick the test or production base URL from
 * OppwaUrl_Produccion, build a RestSharp request carrying the merchant bearer token and entity id,
 * execute it synchronously, parse the body with Json.NET and map the gateway's result code onto
 * CodRsp and, for payment replies, ResultStatus. Checkout, token creation and token deletion
 * answer with OppwaRespuestaCheckOut; token payment, status, find and refund answer with
 * OppwaRespuestaStatus. Each step is written to the Windows Application event log through Log.
 * Failures inside each try block are caught and returned as CodRsp "ER" in an HTTP 200, so callers
 * must read the body rather than the status code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Http;
using System.Web.Http;
using RestSharp;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
namespace JALNERO.mSDKApi.Controllers
{
    /// <summary>
    /// Keeps no per-call state: the fields below are set by their initializers and only read, and
    /// Web API builds a new controller for each request. The one setting the actions share is the
    /// process-wide TLS protocol they each assign.
    /// </summary>
    public class paymentsController : ApiController
    {
        /// <summary>
        /// Writes Mensaje as an Information entry with event id 101 and category 1 to the
        /// Application log, disposing the EventLog after each write. It returns true on every path
        /// that doesn't throw, and no caller reads the result. An exception here reaches the
        /// caller: inside an action's try block it turns the reply into ER, while the calls made
        /// before each try are outside its catch.
        /// </summary>
        private bool Log(string Mensaje)
        {
            using (EventLog log = new EventLog("Application"))
            {
                log.Source = "Application";
                log.WriteEntry(Mensaje, EventLogEntryType.Information, 101, 1);
            }
            return true;
        }
        /// <summary>
        /// Produces a loggable JSON copy of an outgoing request in which every Authorization
        /// parameter's value reads "***", so the bearer token stays out of the event log.
        /// </summary>
        private string RequestParaLog(RestRequest restRequest)
        {
            // Serializes the request's public properties, its Parameters list included, into a
            // separate JSON tree; editing that tree leaves the RestRequest unchanged, so the real
            // header still goes to the gateway.
            JObject json = JObject.FromObject(restRequest);
            // The JSONPath filter matches each parameter whose Name is Authorization; AddHeader
            // stores headers in the same Parameters list, so the bearer header is among the
            // matches. ToList collects the matches before the loop writes into the tree.
            foreach (JToken parametro in json.SelectTokens("Parameters[?(@.Name == 'Authorization')]").ToList())
            {
                parametro["Value"] = "***";
            }
            return json.ToString();
        }
        /// <summary>
        /// Reply body for checkout, token creation and token deletion. CodRsp is "OK" or "ER",
        /// MsjRsp holds the gateway's result description or an exception message, and checkoutId
        /// the id field of the gateway's reply. JObject.FromObject serializes these public fields
        /// under their exact names, so renaming one changes the JSON the client receives.
        /// </summary>
        public class OppwaRespuestaCheckOut
        {
            public string CodRsp;
            public string MsjRsp;
            public string checkoutId;
        }
        /// <summary>
        /// Environment switch compared as a string: "0" selects OppwaUrl_Test and makes checkout,
        /// token creation, token deletion, token payment and refund add testMode=EXTERNAL; any
        /// other value, such as "1", selects OppwaUrl_Prod and drops testMode.
        /// </summary>
        private string OppwaUrl_Produccion = "0";

        /// <summary>
        /// Read from the OppwaUrl_Test app setting when present, otherwise the fixed test host. It
        /// must end with a slash, because the actions append paths such as "checkouts" to it
        /// directly.
        /// </summary>
        private string OppwaUrl_Test = System.Configuration.ConfigurationManager.AppSettings["OppwaUrl_Test"] ?? "https://test.oppwa.com/v1/";
        private string OppwaUrl_Prod = "https://oppwa.com/v1/";
        /// <summary>
        /// Merchant identifiers sent on gateway calls: the bearer goes into the Authorization
        /// header, the entity id into entityId, and MID, TID, provider, version and risk value into
        /// custom or risk parameters.
        /// </summary>
        private string Merchant_Bearer = "YOUR_BEARER_TOKEN";
        private string Merchant_Entity= "YOUR_ENTITY_ID";
        private string Merchant_MID = "YOUR_MID";
        private string Merchant_TID = "YOUR_TID";
        private string Merchant_Proveedor = "YOUR_PROVIDER_ID";
        private string Merchant_RiskParameter = "TEST";
        private string Merchant_Version = "2";
        /// <summary>
        /// Passed as notificationUrl on checkout, token creation and token payment requests.
        /// </summary>
        private string Merchant_NotificationURL = "https://URI/msdkApi/notif";

        /// <summary>
        /// GET msdkApi/checkout/ creates a USD debit (paymentType DB) checkout from the customer,
        /// address and amount keys in the query string and returns the gateway's id as checkoutId,
        /// which getStatus later takes under the same key. Keys read: ClienteDocID, ClientePNombre,
        /// ClienteSNombre, ClientePApellido, ClienteEmail, ClienteTelefono, ClienteIP, ClienteID,
        /// EnvioCiudad, EnvioDireccion, FacturacionCiudad, FacturacionDireccion, Valor_Total,
        /// Valor_Base0, Valor_BaseImp, Valor_IVA, Credito_Tipo and Credito_Meses.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/checkout/")]
        public HttpResponseMessage getCheckOut(HttpRequestMessage request)
        {
            // SecurityProtocol is process-wide, and assigning it rather than OR-ing replaces every
            // other enabled protocol for all outbound connections made afterwards, not only this
            // call's.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaCheckOut rpta = new OppwaRespuestaCheckOut();
            // Starts as ER so that any path failing before the reply is mapped still reports an
            // error.
            rpta.CodRsp = "ER";
            Log("CheckOut Consumido");
            try
            {
                // A key missing from the query string reads as null in this collection.
                NameValueCollection query2 = request.RequestUri.ParseQueryString();
                Log("Valores CheckOut: " + query2.ToString());
                //Variables de salida
                var client = new RestClient(gateway + "checkouts");
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.POST);
                RestRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                RestRequest.AddParameter("entityId", Merchant_Entity);
                // Built from local time down to the millisecond: "MSDK_" followed by 17 digits, 4
                // for the year, 2 each for month, day, hour, minute and second, and 3 for
                // milliseconds. findStatus accepts ids of this form in its merchantTransactionId
                // key.
                RestRequest.AddParameter("merchantTransactionId", "MSDK_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                RestRequest.AddParameter("paymentType", "DB");
                RestRequest.AddParameter("currency", "USD");
                RestRequest.AddParameter("customParameters[SHOPPER_VERSIONDF]", Merchant_Version);
                RestRequest.AddParameter("notificationUrl", Merchant_NotificationURL);
                RestRequest.AddParameter("customParameters[SHOPPER_MID]", Merchant_MID);
                RestRequest.AddParameter("customParameters[SHOPPER_TID]", Merchant_TID);
                RestRequest.AddParameter("customParameters[SHOPPER_PSERV]", Merchant_Proveedor);
                RestRequest.AddParameter("risk.parameters[USER_DATA2]", Merchant_RiskParameter);
                RestRequest.AddParameter("customer.identificationDocType", "IDCARD");
                // Query values are forwarded as received; nothing checks them for presence or
                // format before sending.
                RestRequest.AddParameter("customer.identificationDocId", query2["ClienteDocID"]);
                RestRequest.AddParameter("customer.givenName", query2["ClientePNombre"]);
                RestRequest.AddParameter("customer.middleName", query2["ClienteSNombre"]);
                RestRequest.AddParameter("customer.surname", query2["ClientePApellido"]);
                RestRequest.AddParameter("customer.email", query2["ClienteEmail"]);
                RestRequest.AddParameter("customer.phone", query2["ClienteTelefono"]);
                RestRequest.AddParameter("customer.ip", query2["ClienteIP"]);
                RestRequest.AddParameter("customer.merchantCustomerId", query2["ClienteID"]);
                RestRequest.AddParameter("registrations[0].id", "YOUR_REGISTRATION_ID");
                RestRequest.AddParameter("shipping.country", "EC");
                RestRequest.AddParameter("shipping.city", query2["EnvioCiudad"]);
                RestRequest.AddParameter("shipping.street1", query2["EnvioDireccion"]);
                RestRequest.AddParameter("billing.country", "EC");
                RestRequest.AddParameter("billing.city", query2["FacturacionCiudad"]);
                RestRequest.AddParameter("billing.street1", query2["FacturacionDireccion"]);
                // The charged amount comes only from Valor_Total; Valor_Base0, Valor_BaseImp and
                // Valor_IVA travel as separate custom parameters and are neither summed nor
                // compared with it here.
                RestRequest.AddParameter("amount", query2["Valor_Total"]);
                RestRequest.AddParameter("customParameters[SHOPPER_VAL_BASE0]", query2["Valor_Base0"]);
                RestRequest.AddParameter("customParameters[SHOPPER_VAL_BASEIMP]", query2["Valor_BaseImp"]);
                RestRequest.AddParameter("customParameters[SHOPPER_VAL_IVA]", query2["Valor_IVA"]);
                RestRequest.AddParameter("customParameters[SHOPPER_TIPOCREDITO]", query2["Credito_Tipo"]);
                RestRequest.AddParameter("customParameters[SHOPPER_installments]", query2["Credito_Meses"]);
                // Only in the test environment; see OppwaUrl_Produccion.
                if (OppwaUrl_Produccion == "0")
                {
                    RestRequest.AddParameter("testMode", "EXTERNAL");
                }
                // Logged through RequestParaLog so the bearer token appears as ***.
                Log("Request: " + RequestParaLog(RestRequest));
                IRestResponse response = client.Execute(RestRequest);
                // Logged before parsing, so ErrorMessage and ResponseStatus from a transport
                // failure are recorded even when Content is empty and the Parse below throws.
                Log("CheckOut Raw Result: " + response.ErrorMessage + "--------------" + response.ResponseStatus + "----------------" + response.Content);
                // An empty or non-JSON body throws here, and a body without a result object throws
                // on the next line; both end in the catch as ER carrying the exception text.
                JObject data = JObject.Parse(response.Content);
                string code = data["result"]["code"]?.ToString();
                // Exactly one result code counts as success here; any other code, a missing one
                // included, gives ER, while MsjRsp still carries the gateway's description.
                rpta.CodRsp = (code == "000.200.100") ? "OK" : "ER";
                rpta.MsjRsp = data["result"]["description"]?.ToString();
                // Filled regardless of CodRsp, so a reply can hold ER together with an id.
                rpta.checkoutId = data["id"]?.ToString();
                Log("Request Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                // Set again because the failure can come after CodRsp was assigned, for example
                // from the Log call that follows the mapping.
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error generando CheckOut: " + gateway + "\n\n" + ex.Message);
            }
            // The status is 200 on every path; success and failure are told apart only by CodRsp
            // in the body.
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

        /// <summary>
        /// GET msdkApi/token_create/ opens a checkout with createRegistration=true and no amount or
        /// customer fields, and returns its id in checkoutId. The query string is not read.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/token_create/")]
        public HttpResponseMessage getToken(HttpRequestMessage request)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaCheckOut rpta = new OppwaRespuestaCheckOut();
            rpta.CodRsp = "ER";
            Log("Token Consumido");
            try
            {
                Log("Token CheckOut");
                //Variables de salida
                var client = new RestClient(gateway + "checkouts");
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.POST);
                RestRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                RestRequest.AddParameter("entityId", Merchant_Entity);
                RestRequest.AddParameter("notificationUrl", Merchant_NotificationURL);
                RestRequest.AddParameter("createRegistration", "true");
                if (OppwaUrl_Produccion == "0")
                {
                    RestRequest.AddParameter("testMode", "EXTERNAL");
                }
                Log("Request: " + RequestParaLog(RestRequest));
                IRestResponse response = client.Execute(RestRequest);
                // Unlike checkout, the raw body is logged only after a successful parse, so a
                // non-JSON reply leaves just the exception message in the log.
                JObject data = JObject.Parse(response.Content);
                Log("TokenCreate Raw Result: " + data.ToString());
                string code = data["result"]["code"]?.ToString();
                // Two result codes count as success here, one of them the code checkout accepts.
                rpta.CodRsp = (code == "000.100.110" || code == "000.200.100") ? "OK" : "ER";
                rpta.MsjRsp = data["result"]["description"]?.ToString();
                rpta.checkoutId = data["id"]?.ToString();
                Log("Tokenization Request Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error generando token: " + ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

        /// <summary>
        /// GET msdkApi/token_delete/ sends an HTTP DELETE for the registration named by the id
        /// query key and reports whether the gateway's reply carries the deletion success code.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/token_delete/")]
        public HttpResponseMessage delToken(HttpRequestMessage request)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaCheckOut rpta = new OppwaRespuestaCheckOut();
            rpta.CodRsp = "ER";
            Log("Eliminando Token");
            try
            {
                NameValueCollection query2 = request.RequestUri.ParseQueryString();
                Log("Token delete: " + query2.ToString());
                //Variables de salida
                var client = new RestClient(gateway + "registrations/"+Uri.EscapeDataString(query2["id"] ?? ""));
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.DELETE);
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                RestRequest.AddParameter("entityId", Merchant_Entity);
                if (OppwaUrl_Produccion == "0")
                {
                    RestRequest.AddParameter("testMode", "EXTERNAL");
                }
                Log("Request: " + RequestParaLog(RestRequest));
                IRestResponse response = client.Execute(RestRequest);
                JObject data = JObject.Parse(response.Content);
                Log("Token Delete Raw Result: " + data.ToString());
                string code = data["result"]["code"]?.ToString();
                // A single code means success, different from the ones token creation accepts;
                // checkoutId here echoes the id of the gateway's reply.
                rpta.CodRsp = (code == "000.100.112") ? "OK" : "ER";
                rpta.MsjRsp = data["result"]["description"]?.ToString();
                rpta.checkoutId = data["id"]?.ToString();
                Log("Tokenization delete Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error eliminando token: " + ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

        /// <summary>
        /// Flattened payment result shared by token payment, status, find and refund. CodRsp only
        /// says whether a non-empty result code came back; ResultStatus is "1" or "0" depending on
        /// whether that code is one the action treats as approved. Card and Detail fields copy the
        /// card and resultDetails entries, and the mapping puts empty strings in place of entries
        /// the gateway leaves out.
        /// </summary>
        public class OppwaRespuestaStatus
        {
            public string CodRsp;
            public string MsjRsp;
            public string ResultId;
            public string RegistrationId;
            public string ResultCode;
            public string ResultStatus;
            public string ResultDescription;
            public string CardBrand;
            public string CardBin;
            public string CardLast4;
            public string CardHolder;
            public string DetailAcquirer;
            public string DetailResponse;
            public string DetailAuth;
            public string DetailBatchNo;
            public string DetailRef;
            public string DetailExtDesc;
            public string DetailInterest;
            public string DetailTotal;
        }

        /// <summary>
        /// GET msdkApi/token_payment/ charges a stored registration by posting to
        /// registrations/{Token}/payments with the same customer, address and amount keys as
        /// checkout. It also sends standingInstruction mode REPEATED, type UNSCHEDULED and source
        /// CIT, and sets risk parameter USER_DATA1 to REPEATED.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/token_payment/")]
        public HttpResponseMessage getTokenPayment(HttpRequestMessage request)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaStatus rpta = new OppwaRespuestaStatus();
            rpta.CodRsp = "ER";
            Log("Token Payment Consumido");
            try
            {
                NameValueCollection query2 = request.RequestUri.ParseQueryString();
                Log("Valores pago con token: " + query2.ToString());
                //Variables de salida
                var client = new RestClient(gateway+"registrations/" + Uri.EscapeDataString(query2["Token"] ?? "") + "/payments");
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.POST);
                RestRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                RestRequest.AddParameter("entityId", Merchant_Entity);
                // Same MSDK_ timestamp scheme as checkout, so findStatus can later locate this
                // charge by it.
                RestRequest.AddParameter("merchantTransactionId", "MSDK_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                RestRequest.AddParameter("paymentType", "DB");
                RestRequest.AddParameter("currency", "USD");
                RestRequest.AddParameter("customParameters[SHOPPER_VERSIONDF]", Merchant_Version);
                RestRequest.AddParameter("notificationUrl", Merchant_NotificationURL);
                RestRequest.AddParameter("standingInstruction.mode", "REPEATED");
                RestRequest.AddParameter("standingInstruction.type", "UNSCHEDULED");
                RestRequest.AddParameter("standingInstruction.source", "CIT");
                RestRequest.AddParameter("risk.parameters[USER_DATA1]", "REPEATED");
                RestRequest.AddParameter("customParameters[SHOPPER_MID]", Merchant_MID);
                RestRequest.AddParameter("customParameters[SHOPPER_TID]", Merchant_TID);
                RestRequest.AddParameter("customParameters[SHOPPER_PSERV]", Merchant_Proveedor);
                RestRequest.AddParameter("risk.parameters[USER_DATA2]", Merchant_RiskParameter);
                RestRequest.AddParameter("customer.identificationDocType", "IDCARD");
                RestRequest.AddParameter("customer.identificationDocId", query2["ClienteDocID"]);
                RestRequest.AddParameter("customer.givenName", query2["ClientePNombre"]);
                RestRequest.AddParameter("customer.middleName", query2["ClienteSNombre"]);
                RestRequest.AddParameter("customer.surname", query2["ClientePApellido"]);
                RestRequest.AddParameter("customer.email", query2["ClienteEmail"]);
                RestRequest.AddParameter("customer.phone", query2["ClienteTelefono"]);
                RestRequest.AddParameter("customer.ip", query2["ClienteIP"]);
                RestRequest.AddParameter("customer.merchantCustomerId", query2["ClienteID"]);
                RestRequest.AddParameter("shipping.country", "EC");
                RestRequest.AddParameter("shipping.city", query2["EnvioCiudad"]);
                RestRequest.AddParameter("shipping.street1", query2["EnvioDireccion"]);
                RestRequest.AddParameter("billing.country", "EC");
                RestRequest.AddParameter("billing.city", query2["FacturacionCiudad"]);
                RestRequest.AddParameter("billing.street1", query2["FacturacionDireccion"]);
                RestRequest.AddParameter("amount", query2["Valor_Total"]);
                RestRequest.AddParameter("customParameters[SHOPPER_VAL_BASE0]", query2["Valor_Base0"]);
                RestRequest.AddParameter("customParameters[SHOPPER_VAL_BASEIMP]", query2["Valor_BaseImp"]);
                RestRequest.AddParameter("customParameters[SHOPPER_VAL_IVA]", query2["Valor_IVA"]);
                RestRequest.AddParameter("customParameters[SHOPPER_TIPOCREDITO]", query2["Credito_Tipo"]);
                RestRequest.AddParameter("customParameters[SHOPPER_installments]", query2["Credito_Meses"]);
                if (OppwaUrl_Produccion == "0")
                {
                    RestRequest.AddParameter("testMode", "EXTERNAL");
                }

                Log("Request: " + RequestParaLog(RestRequest));
                IRestResponse response = client.Execute(RestRequest);
                JObject data = JObject.Parse(response.Content);
                Log("Token Payment Result: " + data.ToString());
                string code = data["result"]["code"]?.ToString();
                // ER only when the code is an empty string, so CodRsp says the gateway answered
                // with a result, not that the charge went through; ResultStatus below carries
                // that.
                rpta.CodRsp = code != "" ? "OK" : "ER";
                rpta.MsjRsp = data["result"]["description"]?.ToString() ?? "";
                rpta.ResultId = data["id"]?.ToString() ?? "";
                rpta.RegistrationId = data["registrationId"]?.ToString() ?? "";
                rpta.ResultCode = code;
                // "1" for exactly these two codes and "0" for any other value, null included.
                rpta.ResultStatus = (code == "000.000.000" || code == "000.300.000") ? "1" : "0";
                rpta.ResultDescription = data["result"]["description"]?.ToString() ?? "";
                rpta.CardBrand = data["paymentBrand"]?.ToString() ?? "";
                // card and resultDetails may be absent: ?. stops at the missing object and ??
                // turns the null into an empty string, so a reply without card gives empty
                // CardBin, CardLast4 and CardHolder instead of an exception.
                rpta.CardBin = data["card"]?["bin"]?.ToString() ?? "";
                rpta.CardLast4 = data["card"]?["last4Digits"]?.ToString() ?? "";
                rpta.CardHolder = data["card"]?["holder"]?.ToString() ?? "";
                rpta.DetailResponse = data["resultDetails"]?["Response"]?.ToString() ?? "";
                rpta.DetailAuth = data["resultDetails"]?["AuthCode"]?.ToString() ?? "";
                rpta.DetailBatchNo = data["resultDetails"]?["BatchNo"]?.ToString() ?? "";
                rpta.DetailRef = data["resultDetails"]?["ReferenceNo"]?.ToString() ?? "";
                rpta.DetailExtDesc = data["resultDetails"]?["ExtendedDescription"]?.ToString() ?? "";
                rpta.DetailAcquirer = data["resultDetails"]?["AcquirerCode"]?.ToString() ?? "";
                rpta.DetailInterest = data["resultDetails"]?["Interest"]?.ToString() ?? "";
                rpta.DetailTotal = data["resultDetails"]?["TotalAmount"]?.ToString() ?? "";
                Log("Status Result Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error obteniendo Status: " + ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

        /// <summary>
        /// GET msdkApi/status/ reads the payment outcome of a checkout, taking the id getCheckOut
        /// returned from the checkoutId query key, and maps it as getTokenPayment does. Unlike the
        /// write calls, it sends no testMode and doesn't log the outgoing request.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/status/")]
        public HttpResponseMessage getStatus(HttpRequestMessage request)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaStatus rpta = new OppwaRespuestaStatus();
            rpta.CodRsp = "ER";
            Log("Status consumido");
            try
            {
                NameValueCollection query2 = request.RequestUri.ParseQueryString();
                Log("Valores Status: " + query2.ToString());
                //Variables de salida
                var client = new RestClient(gateway + "checkouts/" + Uri.EscapeDataString(query2["checkoutId"] ?? "") + "/payment");
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.GET);
                RestRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                // On a GET, RestSharp sends this as a query-string parameter.
                RestRequest.AddParameter("entityId", Merchant_Entity);
                IRestResponse response = client.Execute(RestRequest);
                JObject data = JObject.Parse(response.Content);
                Log("Status Raw Result: " + data.ToString());
                string code = data["result"]["code"]?.ToString();
                rpta.CodRsp = code != "" ? "OK" : "ER";
                rpta.MsjRsp = data["result"]["description"]?.ToString() ?? "";
                rpta.ResultId = data["id"]?.ToString() ?? "";
                rpta.RegistrationId = data["registrationId"]?.ToString() ?? "";
                rpta.ResultCode = code;
                rpta.ResultStatus = (code == "000.000.000" || code == "000.300.000") ? "1" : "0";
                rpta.ResultDescription = data["result"]["description"]?.ToString() ?? "";
                rpta.CardBrand = data["paymentBrand"]?.ToString() ?? "";
                rpta.CardBin = data["card"]?["bin"]?.ToString() ?? "";
                rpta.CardLast4 = data["card"]?["last4Digits"]?.ToString() ?? "";
                rpta.CardHolder = data["card"]?["holder"]?.ToString() ?? "";
                rpta.DetailResponse = data["resultDetails"]?["Response"]?.ToString() ?? "";
                rpta.DetailAuth = data["resultDetails"]?["AuthCode"]?.ToString() ?? "";
                rpta.DetailBatchNo = data["resultDetails"]?["BatchNo"]?.ToString() ?? "";
                rpta.DetailRef = data["resultDetails"]?["ReferenceNo"]?.ToString() ?? "";
                rpta.DetailExtDesc = data["resultDetails"]?["ExtendedDescription"]?.ToString() ?? "";
                rpta.DetailAcquirer = data["resultDetails"]?["AcquirerCode"]?.ToString() ?? "";
                rpta.DetailInterest = data["resultDetails"]?["Interest"]?.ToString() ?? "";
                rpta.DetailTotal = data["resultDetails"]?["TotalAmount"]?.ToString() ?? "";
                Log("Status Result Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error obteniendo Status: " + ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

        /// <summary>
        /// GET msdkApi/find/ searches the gateway's query endpoint by the merchantTransactionId
        /// query key, such as the MSDK_ ids checkout and token payment generate, and reports the
        /// last payment in the returned list.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/find/")]
        public HttpResponseMessage findStatus(HttpRequestMessage request)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaStatus rpta = new OppwaRespuestaStatus();
            rpta.CodRsp = "ER";
            Log("find consumido");
            try
            {
                NameValueCollection query2 = request.RequestUri.ParseQueryString();
                Log("Valores find: " + query2.ToString());
                //Variables de salida
                var client = new RestClient(gateway + "query");
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.GET);
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                RestRequest.AddParameter("entityId", Merchant_Entity);
                RestRequest.AddParameter("merchantTransactionId", query2["merchantTransactionId"]);
                IRestResponse response = client.Execute(RestRequest);
                JObject data = JObject.Parse(response.Content);
                Log("Find Raw Result: " + data.ToString());
                // payments may be absent: null?.Count() yields a null int?, and null > 0 is false,
                // so such replies take the else branch. With three payments, all three are mapped
                // and pagos[2] becomes the reply, so the order the gateway lists them in decides
                // which payment is reported.
                if (data["payments"]?.Count() > 0)
                {
                    List<OppwaRespuestaStatus> pagos = new List<OppwaRespuestaStatus>();
                    // The bound is re-read on each pass; payments isn't changed inside the loop,
                    // so it equals the count checked above.
                    for (int i = 0; i < data["payments"]?.Count(); i++)
                    {
                        pagos.Add(new OppwaRespuestaStatus());
                        // A payment without a result object throws here, and the whole lookup
                        // becomes ER with the exception text; payments already mapped are not
                        // returned.
                        string code = data["payments"][i]["result"]["code"]?.ToString();
                        pagos[i].CodRsp = code != "" ? "OK" : "ER";
                        pagos[i].MsjRsp = data["payments"][i]["result"]["description"]?.ToString() ?? "";
                        pagos[i].ResultId = data["payments"][i]["id"]?.ToString() ?? "";
                        pagos[i].ResultCode = code;
                        pagos[i].ResultStatus = (code == "000.000.000" || code == "000.300.000") ? "1" : "0";
                        pagos[i].ResultDescription = data["payments"][i]["result"]["description"]?.ToString() ?? "";
                        pagos[i].CardBrand = data["payments"][i]["paymentBrand"]?.ToString() ?? "";
                        pagos[i].CardBin = data["payments"][i]["card"]?["bin"]?.ToString() ?? "";
                        pagos[i].CardLast4 = data["payments"][i]["card"]?["last4Digits"]?.ToString() ?? "";
                        pagos[i].CardHolder = data["payments"][i]["card"]?["holder"]?.ToString() ?? "";
                        pagos[i].DetailResponse = data["payments"][i]["resultDetails"]?["Response"]?.ToString() ?? "";
                        pagos[i].DetailAuth = data["payments"][i]["resultDetails"]?["AuthCode"]?.ToString() ?? "";
                        pagos[i].DetailBatchNo = data["payments"][i]["resultDetails"]?["BatchNo"]?.ToString() ?? "";
                        pagos[i].DetailRef = data["payments"][i]["resultDetails"]?["ReferenceNo"]?.ToString() ?? "";
                        pagos[i].DetailExtDesc = data["payments"][i]["resultDetails"]?["ExtendedDescription"]?.ToString() ?? "";
                        pagos[i].DetailAcquirer = data["payments"][i]["resultDetails"]?["AcquirerCode"]?.ToString() ?? "";
                        pagos[i].DetailInterest = data["payments"][i]["resultDetails"]?["Interest"]?.ToString() ?? "";
                        pagos[i].DetailTotal = data["payments"][i]["resultDetails"]?["TotalAmount"]?.ToString() ?? "";

                    }
                    //Obtenemos el último pago
                    rpta = pagos[pagos.Count - 1];
                }
                else
                {
                    // No payments in the reply: the gateway's own result description becomes
                    // MsjRsp, and a reply without result throws and is reported from the catch.
                    rpta.CodRsp = "ER";
                    rpta.MsjRsp = data["result"]["description"]?.ToString() ?? "";
                }
                Log("Status Result Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error obteniendo Status: " + ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

        /// <summary>
        /// GET msdkApi/refund/ posts a USD refund (paymentType RF) against the payment whose id is
        /// given, for the amount in the ValorTotal key, which has no underscore, unlike Valor_Total
        /// in the charge endpoints. The outgoing request isn't logged here.
        /// </summary>
        [HttpGet]
        [Route("msdkApi/refund/")]
        public HttpResponseMessage getRefund(HttpRequestMessage request)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string gateway = OppwaUrl_Produccion == "0" ? OppwaUrl_Test : OppwaUrl_Prod;
            //Variables de petición
            OppwaRespuestaStatus rpta = new OppwaRespuestaStatus();
            rpta.CodRsp = "ER";
            Log("Refund consumido");
            try
            {
                NameValueCollection query2 = request.RequestUri.ParseQueryString();
                Log("Refund Status: " + query2.ToString());
                //Variables de salida
                var client = new RestClient(gateway + "payments/" + Uri.EscapeDataString(query2["id"] ?? ""));
                client.Timeout = -1;
                var RestRequest = new RestRequest(Method.POST);
                RestRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                RestRequest.AddHeader("Authorization", "Bearer " + Merchant_Bearer);
                RestRequest.AddParameter("entityId", Merchant_Entity);
                RestRequest.AddParameter("customParameters[SHOPPER_VERSIONDF]", Merchant_Version);
                RestRequest.AddParameter("amount", query2["ValorTotal"]);
                RestRequest.AddParameter("paymentType", "RF");
                RestRequest.AddParameter("currency", "USD");
                if (OppwaUrl_Produccion == "0")
                {
                    RestRequest.AddParameter("testMode", "EXTERNAL");
                }
                IRestResponse response = client.Execute(RestRequest);
                JObject data = JObject.Parse(response.Content);
                Log("Refund Raw Result: " + data.ToString());
                string code = data["result"]["code"]?.ToString();
                // As in the other payment replies, CodRsp only says a non-empty code came back.
                rpta.CodRsp = code != "" ? "OK" : "ER";
                rpta.MsjRsp = data["result"]["description"]?.ToString() ?? "";
                rpta.ResultId = data["id"]?.ToString() ?? "";
                rpta.RegistrationId = data["registrationId"]?.ToString() ?? "";
                rpta.ResultCode = code;
                // The approved pair differs from the payment endpoints: 000.000.000 or
                // 000.100.112, the latter also being the code delToken treats as success.
                rpta.ResultStatus = (code == "000.000.000" || code == "000.100.112") ? "1" : "0";
                rpta.ResultDescription = data["result"]["description"]?.ToString() ?? "";
                rpta.CardBrand = data["paymentBrand"]?.ToString() ?? "";
                rpta.CardBin = data["card"]?["bin"]?.ToString() ?? "";
                rpta.CardLast4 = data["card"]?["last4Digits"]?.ToString() ?? "";
                rpta.CardHolder = data["card"]?["holder"]?.ToString() ?? "";
                rpta.DetailResponse = data["resultDetails"]?["Response"]?.ToString() ?? "";
                rpta.DetailAuth = data["resultDetails"]?["AuthCode"]?.ToString() ?? "";
                rpta.DetailBatchNo = data["resultDetails"]?["BatchNo"]?.ToString() ?? "";
                rpta.DetailRef = data["resultDetails"]?["ReferenceNo"]?.ToString() ?? "";
                rpta.DetailExtDesc = data["resultDetails"]?["ExtendedDescription"]?.ToString() ?? "";
                rpta.DetailAcquirer = data["resultDetails"]?["AcquirerCode"]?.ToString() ?? "";
                rpta.DetailInterest = data["resultDetails"]?["Interest"]?.ToString() ?? "";
                rpta.DetailTotal = data["resultDetails"]?["TotalAmount"]?.ToString() ?? "";
                Log("Status Result Response: " + JObject.FromObject(rpta).ToString());
            }
            catch (Exception ex)
            {
                rpta.CodRsp = "ER";
                rpta.MsjRsp = ex.Message;
                Log("Error obteniendo Status: " + ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.OK, JObject.FromObject(rpta));
        }

    }
}
