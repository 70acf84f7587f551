/*
 * Wraps the payment device's local HTTPS endpoints, plus one external refund page, as blocking
 * calls that each return the parsed JSON reply. Every device method takes the same path: set the
 * process-wide TLS protocol list, build a URL from the device parameter's address and port, add
 * the bearer token and the device and POS identifier headers, write a UTF-8 JSON body, then parse
 * the reply with JsonParser. An HTTP error status surfaces as a WebException whose body is parsed
 * and returned rather than thrown; only a failure with no HTTP reply at all is rethrown. The class
 * keeps no state between calls and enforces no call order; receipt and refund calls need a payment
 * id that the caller supplies.
 */
using System;
using System.Text;
using TCPOS.Debug;
using System.Net;
using System.IO;
using TCPOS.Utilities;

namespace Plugin.Clover.FrontEnd
{
    /// <summary>
    /// Has no fields; each method creates and discards its own HttpWebRequest, so one instance can
    /// serve any number of calls in any order.
    /// </summary>
    public class CloverFunction
    {
        /// <summary>
        /// verify connectivity to the Device.  
        /// </summary>
        public JsonObject verifyConnectivity(CloverDeviceParameter cdp) {
            // Assigned so the variable is always initialized; both the success path and the error
            // path below replace it with a parsed reply before returning.
            JsonObject checkConnectedResult = new JsonObject();
            try
            {
                // ServicePointManager.SecurityProtocol is static, so this assignment sets the
                // allowed protocols for every later connection in the process, not just this
                // request; every method in the class assigns the same set before connecting.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The ping is a POST with a JSON content type, so it still sends a body: this
                // empty object, which is two bytes once encoded.
                string data = @"{}";
                // Address and port come straight from the caller's device parameters; a null field
                // becomes an empty string in the concatenation, so the URL is only as valid as
                // those values.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/ping";
                // 分行书写便于阅读
                Trace.Log($@"***** Clover CheckConnected URL *****{Environment.NewLine}{url}");
                // WebRequest.Create returns an HttpWebRequest for an https URL, which this cast
                // depends on.
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                // WebHeaderCollection.Add rejects a value containing characters not allowed in
                // headers, such as a newline, by throwing an ArgumentException that the catch
                // below does not handle.
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // Reading the two identifier headers back logs exactly what was queued to send,
                // which is what to check when the device rejects the identifiers.
                Trace.Log($@"***** Headers_X-POS-ID *****{Environment.NewLine}{http.Headers["X-POS-ID"]}");
                Trace.Log($@"***** Headers_X-Clover-Device-Id *****{Environment.NewLine}{http.Headers["X-Clover-Device-Id"]}");

                byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
                // Writing the body must finish, and the stream be disposed, before GetResponse is
                // called; GetResponse then sends the completed request and waits for the reply.
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }
                // HttpWebRequest.GetResponse throws a WebException for a 4xx or 5xx status, so
                // execution only continues here on a success status.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        // The reply is returned as parsed; unlike most methods here no StatusCode
                        // entry is added on success.
                        checkConnectedResult = JsonParser.Parse(rsp);
                        Trace.Log($@"***** Clover_Connectivity *****{Environment.NewLine}{checkConnectedResult.ToString()}");

                        // Returning from inside the using blocks still disposes the reader and the
                        // response stream before the caller gets the result.
                        return checkConnectedResult;
                    }
                }
            }
            catch (WebException wex) {
                // A null Response means no HTTP reply arrived at all, as with a refused
                // connection, a name lookup failure, a timeout or a TLS handshake failure; that
                // case reaches the caller as an exception instead of a result.
                if (wex.Response == null) {
                    throw wex;
                }
                    // For an HTTP error status the error body is parsed and returned; StreamReader
                    // without an explicit encoding reads UTF-8 by default. No StatusCode is added
                    // on this path either, so for this method a success reply and an error reply
                    // can only be told apart by their content.
                    using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        checkConnectedResult = JsonParser.Parse(sr.ReadToEnd());
                        Trace.Log($@"***** Clover_Connectivity_Exception *****{Environment.NewLine}{checkConnectedResult.ToString()}");
                        return checkConnectedResult;
                    }
                }
            }
        }

        /// <summary>
        /// The Clover device takes the user to the Tip screen where he/she can choose the percentage or amount of tip or skip it.The exact same order will be returned with the extra tipAmount field populated accordingly.
        /// </summary>
        public JsonObject readTip(CloverDeviceParameter cdp, JsonObject tipBaseAmountRequest) {
            JsonObject getTipResult = new JsonObject();
            // Only WebException is caught; any other exception type raised inside this block
            // reaches the caller unchanged.
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // GetResponse below blocks the calling thread while the customer works on the tip
                // screen, until the device replies or HttpWebRequest's default 100-second timeout
                // elapses.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/read-tip";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                // HTTP header names are case-insensitive, so this spelling carries the same POS
                // identifier header as the other methods.
                http.Headers.Add("X-POS-Id", cdp.clover_pos_id);

                // The caller's object is serialized with ToString and sent unchanged; this method
                // adds no fields, so the base amount and anything else the device needs must
                // already be in it.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(tipBaseAmountRequest.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                // A timeout here produces a WebException with no Response, which the catch
                // rethrows rather than turning into a result.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        getTipResult = JsonParser.Parse(rsp);
                        // A success reply gets no StatusCode entry, while an error reply below
                        // does, so for this method a present StatusCode marks an HTTP error.
                        Trace.Log("getTipResult： " + getTipResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        getTipResult = JsonParser.Parse(sr.ReadToEnd());
                        // The numeric status is stored under StatusCode, overwriting any field of
                        // that name in the device's body; for example HttpStatusCode.BadRequest is
                        // cast to 400.
                        getTipResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("getTipResult_Exception： " + getTipResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Both the success path and a handled HTTP error fall through to this single return.
            return getTipResult;
        }


        /// <summary>
        /// Sale Pay with API token
        /// </summary>
        public JsonObject salesPay(CloverDeviceParameter cdp, String IdempotencyKey ,JsonObject payPara){
            // Replaced by the parsed reply on success or on an HTTP error; a failure with no reply
            // throws instead of returning this empty object.
            JsonObject payResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Sales go to the payments collection endpoint; salesPay and noCardPay send
                // identical requests, so which kind of sale happens depends only on the fields in
                // payPara.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/payments";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.KeepAlive = true;
                http.Accept = "*/*";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // Under the idempotency-key convention a request that repeats a key already seen
                // is treated as a repeat of the earlier request, so a retry of the same sale
                // reuses its key and a new sale needs a new one.
                http.Headers.Add("Idempotency-Key", IdempotencyKey);

                // payPara is sent exactly as its ToString output; amounts and options are whatever
                // the caller put in it.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(payPara.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                // The call blocks while the customer presents a card on the device, subject to the
                // default request timeout; a timeout has no HTTP response and is rethrown by the
                // catch.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        payResult = JsonParser.Parse(rsp);
                        // A success reply is returned as the device sent it, without a StatusCode
                        // entry.
                        Trace.Log($@"***** SalesPay *****{Environment.NewLine}{payResult.ToString()}");
                    }
                }      
            }
            catch (WebException wex){
                // With no HTTP reply the outcome of the sale is unknown to this method, so the
                // exception reaches the caller rather than an error object.
                if (wex.Response == null){
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        payResult = JsonParser.Parse(sr.ReadToEnd());
                        // For example a 409 reply leaves the device's error body with StatusCode
                        // set to 409; the presence of this key is what separates an HTTP error
                        // from a success in this method.
                        payResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("salesPay_Exception： " + payResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // The result is either the success body or the error body plus StatusCode.
            return payResult;
        }
                       
        /// <summary>
        /// sales with no user's interaction
        /// </summary>
        public JsonObject noCardPay(CloverDeviceParameter cdp, String IdempotencyKey,JsonObject payPara) {
            // Replaced by the parsed reply on every path that returns.
            JsonObject payResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Same endpoint, method and headers as salesPay; only the log labels in this
                // method differ, so the request content alone determines the kind of payment.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/payments";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.KeepAlive = true;
                http.Accept = "*/*";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // Keys are compared across both sale methods since they post to the same endpoint;
                // a key already used by salesPay for another payment would present this call as a
                // repeat of it.
                http.Headers.Add("Idempotency-Key", IdempotencyKey);

                // The body is payPara's ToString output, sent without changes.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(payPara.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                // Blocks until the device replies or the request times out.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()){
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        payResult = JsonParser.Parse(rsp);
                        // No StatusCode is added on success, matching salesPay.
                        Trace.Log("noCardPay： " + payResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex ){
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        payResult = JsonParser.Parse(sr.ReadToEnd());
                        // On an HTTP error the numeric status is merged into the parsed error
                        // body, for example 401 from HttpStatusCode.Unauthorized.
                        payResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("noCardPay_Exception： " + payResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both the success body and a handled HTTP error.
            return payResult;
        }

        /// <summary>
        /// refund
        /// </summary>
        public JsonObject refund(CloverDeviceParameter cdp, String IdempotencyKey, String paymentId, JsonObject refundPara) {
            // Replaced by the parsed reply on every path that returns.
            JsonObject refundResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // paymentId is appended without escaping, so it must be a single plain path
                // segment; for an id P the URL ends in /connect/v1/payments/P/refunds, and a slash
                // or question mark in the id would change the target path.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/payments/" + paymentId + "/refunds";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.KeepAlive = true;
                http.Accept = "*/*";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // The idempotency key lets a retried refund be recognized as the same refund
                // rather than a second one.
                http.Headers.Add("Idempotency-Key", IdempotencyKey);

                // All refund details travel in refundPara; the payment being refunded is named
                // only in the URL.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(refundPara.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                // A refund for an unknown or already refunded payment typically comes back as an
                // HTTP error status, which GetResponse turns into the WebException handled below.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        refundResult = JsonParser.Parse(rsp);
                        // A success reply carries no StatusCode entry.
                        Trace.Log("refund_Result： " + refundResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        refundResult = JsonParser.Parse(sr.ReadToEnd());
                        // StatusCode holds the cast status, for example 404 for
                        // HttpStatusCode.NotFound, so callers can check for this key to detect a
                        // rejected refund.
                        refundResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("refund_Exception： " + refundResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for the success body and a handled HTTP error.
            return refundResult;
        }

        /// <summary>
        /// ecommerce refund
        /// </summary>
        public JsonObject ecommerceRefund(JsonObject refundObject) {
            // Replaced by the parsed reply on every path that returns.
            JsonObject refundResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The environment variable is read on each call, so a change in the process
                // environment applies to the next refund; the built-in URL is used only when the
                // variable is unset, and a set but empty value is passed to WebRequest.Create as
                // it is.
                string url = Environment.GetEnvironmentVariable("CLOVER_ECOMMERCE_REFUND_URL") ?? "https://203.0.113.10:8093/CloverInteraction_Refund.aspx";
                // Unlike the device calls, no bearer token, device id, POS id or idempotency key
                // is attached, so any identification must travel inside refundObject.
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.KeepAlive = true;
                http.Accept = "*/*";

                // refundObject is serialized whole with ToString and sent as the body.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(refundObject.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                // Uses the same process-wide TLS setting assigned above, since this request has no
                // per-request protocol option.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        refundResult = JsonParser.Parse(rsp);
                        // A success reply gets no StatusCode entry.
                        Trace.Log("Ecommerce_Refund_Result： " + refundResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        refundResult = JsonParser.Parse(sr.ReadToEnd());
                        // The numeric status is merged into the parsed error body; a page that
                        // answers an error with non-JSON text makes JsonParser.Parse the outcome
                        // of this path.
                        refundResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("-------- Ecommerce_Refund_Exception -------- " + refundResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for the success body and a handled HTTP error.
            return refundResult;
        }

        /// <summary>
        /// Take the Device to the Welcome screen.
        /// </summary>
        public JsonObject showWelcome(CloverDeviceParameter cdp) {
            JsonObject welcomeResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The welcome endpoint takes no options, so an empty JSON object is sent.
                string data = @"{}";
                // Same address scheme and headers as the other device calls.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/welcome";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);

                byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }
                // Blocks until the device answers or the default timeout elapses.
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        welcomeResult = JsonParser.Parse(rsp);
                        // Unlike the payment calls, the success status is added too, so whenever
                        // this method returns the result carries StatusCode, for example 200 on
                        // success or 500 on a device error.
                        welcomeResult["StatusCode"] = (int)response.StatusCode;
                        Trace.Log("Welcome： " + welcomeResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        welcomeResult = JsonParser.Parse(sr.ReadToEnd());
                        // Same key as the success path, so callers read one field on both paths.
                        welcomeResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("welcome_Exception： " + welcomeResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return welcomeResult;
        }

        /// <summary>
        /// Take the Device to the Thank you screen. This is the equivalent of a reset but will display Thank you while resetting so that the user knows that the payment was completed.
        /// </summary>
        public JsonObject showThankYou(CloverDeviceParameter cdp) {
            JsonObject thankYouResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                string data = @"{}";
                // The thank-you endpoint takes no options, so the two-byte empty object is the
                // whole body.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/thank-you";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);

                byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        thankYouResult = JsonParser.Parse(rsp);
                        // StatusCode is set on success as well as on error, so callers can test it
                        // on both paths.
                        thankYouResult["StatusCode"] = (int)response.StatusCode;
                        Trace.Log("thankYouResult： " + thankYouResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        thankYouResult = JsonParser.Parse(sr.ReadToEnd());
                        // An error status replaces the value from the device body under the same
                        // key.
                        thankYouResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("thankYouResult_Exception： " + thankYouResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return thankYouResult;
        }

        /// <summary>
        /// Reset the Device.
        /// </summary>
        public JsonObject resetDevice(CloverDeviceParameter cdp) {
            JsonObject resetResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                string data = @"{}";
                // The reset endpoint takes no options beyond the headers.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/reset";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                // This endpoint is called with PUT, while every other method here uses POST; the
                // empty object body is still written.
                http.Method = "PUT";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // The full URL is logged so the exact device address in use shows up in the trace.
                Trace.Log("reset_url: " + url);

                byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        resetResult = JsonParser.Parse(rsp);
                        // StatusCode is added on success, so a successful reset can be confirmed
                        // from the status without knowing the body's fields.
                        resetResult["StatusCode"] = (int)response.StatusCode;
                        Trace.Log("resetDeviceResult： " + resetResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        resetResult = JsonParser.Parse(sr.ReadToEnd());
                        // The error path stores its status under the same key.
                        resetResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("resetDevice_Exception： " + resetResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return resetResult;
        }


        /// <summary>
        /// cancel the current operation
        /// </summary>
        public JsonObject cancelOperation(CloverDeviceParameter cdp) {
            JsonObject cancelResult = new JsonObject();

            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                string data = @"{}";
                // The cancel endpoint receives the empty object body and acts on whatever
                // operation the device is running.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/cancel";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);

                byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }
                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        cancelResult = JsonParser.Parse(rsp);
                        // StatusCode is added on success as well, so callers can compare one field
                        // after any cancel.
                        cancelResult["StatusCode"] = (int)response.StatusCode;
                        Trace.Log($@"***** Cancel *****{Environment.NewLine}{cancelResult.ToString()}");
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        cancelResult = JsonParser.Parse(sr.ReadToEnd());
                        // An error status, for example 400 from HttpStatusCode.BadRequest, is
                        // merged into the parsed error body.
                        cancelResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("Cancel_Exception： " + cancelResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return cancelResult;
        }


        /// <summary>
        /// displaymessage,which would cancel current transaction
        /// </summary>
        public JsonObject displayMessage(CloverDeviceParameter cdp) {
            // Text and beep flag are fixed in this literal; the method takes no message argument,
            // so every call shows the same text.
            String para = @"{""beep"": true,""text"": ""Hello,This is a test for clover device""}";
            JsonObject displayMessageResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/device/display";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.KeepAlive = true;
                http.Accept = "*/*";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);

                // The fixed literal is encoded as UTF-8 and sent unchanged.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(para);
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        displayMessageResult = JsonParser.Parse(rsp);
                        // StatusCode is added on success as well as on error.
                        displayMessageResult["StatusCode"] = (int)response.StatusCode;
                        Trace.Log("displayResult： " + displayMessageResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        displayMessageResult = JsonParser.Parse(sr.ReadToEnd());
                        // Error replies get the same key, taken from the HTTP status.
                        displayMessageResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("displayResult_Exception： " + displayMessageResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return displayMessageResult;
        }

        /// <summary>
        /// print receipt after the payment 
        /// </summary>
        /// <param name="paymentId">paymentId received after payment</param>
        public JsonObject printReceipt(CloverDeviceParameter cdp, String paymentId, JsonObject printPara) {
            JsonObject printResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // paymentId is appended without escaping, so it must be a plain path segment; for
                // an id P the URL ends in /connect/v1/payments/P/receipt.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/payments/" + paymentId + "/receipt";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // The full URL is logged so the payment id actually used appears in the trace.
                Trace.Log("print_url: " + url);

                // printPara is sent as its ToString output; this method adds nothing to it.
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(printPara.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        printResult = JsonParser.Parse(rsp);
                        // StatusCode is added on success, so callers read one field on both paths.
                        printResult["StatusCode"] = (int)response.StatusCode;
                        Trace.Log("printResult： " + printResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        printResult = JsonParser.Parse(sr.ReadToEnd());
                        // An unknown payment id typically comes back as an HTTP error, whose
                        // numeric status is stored here.
                        printResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("printReceipt_Exception： " + printResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return printResult;
        }

        /// <summary>
        /// print receipt after the refund 
        /// </summary>
        /// <param name="paymentId">paymentId received after payment</param>
        public JsonObject printRefundReceipt(CloverDeviceParameter cdp, String paymentId, JsonObject printPara) {
            JsonObject printResult = new JsonObject();
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Posts to the same receipt endpoint as printReceipt with the same headers; only
                // the log labels differ, so what gets printed depends on printPara and the payment
                // id given.
                string url = "https://" + cdp.clover_ip + ":" + cdp.clover_port + "/connect/v1/payments/" + paymentId + "/receipt";
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "*/*";
                http.KeepAlive = true;
                http.ContentType = "application/json";
                http.Headers.Add("authorization", "Bearer " + cdp.api_token);
                http.Headers.Add("X-Clover-Device-Id", cdp.clover_device_id);
                http.Headers.Add("X-POS-ID", cdp.clover_pos_id);
                // The full URL is logged with the same label as printReceipt, so the two calls are
                // told apart in the trace by their result labels.
                Trace.Log("print_url: " + url);

                byte[] byteData = UTF8Encoding.UTF8.GetBytes(printPara.ToString());
                using (var stream = http.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                var response = (HttpWebResponse)http.GetResponse();
                using (Stream sm = response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm, Encoding.UTF8)) {
                        String rsp = sr.ReadToEnd();
                        printResult = JsonParser.Parse(rsp);
                        printResult["StatusCode"] = (int)response.StatusCode;
                        // StatusCode is added on success as in printReceipt.
                        Trace.Log("printRefundReceipt_Result： " + printResult.ToString() + Environment.NewLine);
                    }
                }
            }
            catch (WebException wex) {
                if (wex.Response == null) {
                    throw wex;
                }
                using (Stream sm = wex.Response.GetResponseStream()) {
                    using (StreamReader sr = new StreamReader(sm)) {
                        printResult = JsonParser.Parse(sr.ReadToEnd());
                        // The error status is merged into the parsed error body under the same
                        // key.
                        printResult["StatusCode"] = (int)((HttpWebResponse)wex.Response).StatusCode;
                        Trace.Log("printRefundReceipt_Exception： " + printResult.ToString() + Environment.NewLine);
                    }
                }
            }
            // Single return for both paths.
            return printResult;
        }
    }
}
