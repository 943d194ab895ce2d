// Stand-in for the Valnovan authentication service and its API client, which can't be had here.
// It answers from the accounts file named by VALNOVAN_SERVICE_FILE (see stubs/service.json); where
// that file can't be read, every call fails as an unreachable service would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace Valnovan
{
    public class ValnovanApi
    {
        private readonly string _ikey;
        private readonly string _skey;
        private readonly string _host;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        // Verification codes issued by preauth, by txid.
        private readonly Dictionary<string, string> _issuedCodes = new Dictionary<string, string>();

        public ValnovanApi(string ikey, string skey, string host, string userAgent, bool certPinning)
        {
            _ikey = ikey;
            _skey = skey;
            _host = host;
        }

        public static string FormatUserAgent(string product, Dictionary<string, string> additionalFields)
        {
            return product + " (" + string.Join("; ", additionalFields.Select(field => field.Key + "=" + field.Value)) + ")";
        }

        public T JSONApiCall<T>(string method, string path, Dictionary<string, string> parameters, int timeout, DateTime date)
        {
            Dictionary<string, object> service;
            try
            {
                service = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Environment.GetEnvironmentVariable("VALNOVAN_SERVICE_FILE")));
            }
            catch (Exception error)
            {
                throw new WebException("Unable to connect to the remote server", error);
            }

            if (_host != (string)service["host"] || _ikey != (string)service["ikey"] || _skey != (string)service["skey"])
                throw new WebException("The remote server returned an error: (401) Unauthorized.");

            Dictionary<string, object> response;
            switch (method + " " + path)
            {
                case "GET /auth/v2/check":
                    response = new Dictionary<string, object> { { "time", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } };
                    break;
                case "POST /auth/v2/preauth":
                    response = _preauth(service, parameters);
                    break;
                case "POST /auth/v2/auth":
                    response = _auth((Dictionary<string, object>)((Dictionary<string, object>)service["users"])[parameters["username"]], parameters);
                    break;
                default:
                    throw new WebException("The remote server returned an error: (404) Not Found.");
            }
            return _json.Deserialize<T>(_json.Serialize(response));
        }

        private Dictionary<string, object> _preauth(Dictionary<string, object> service, Dictionary<string, string> parameters)
        {
            object found;
            if (!((Dictionary<string, object>)service["users"]).TryGetValue(parameters["username"], out found))
            {
                return new Dictionary<string, object>
                {
                    { "result", "enroll" },
                    { "status_msg", "Enroll an authentication device to proceed" },
                    { "enroll_portal_url", service["enroll_portal_url"] }
                };
            }

            var user = (Dictionary<string, object>)found;
            // A user marked allow or deny gets that result without a second factor.
            if (user.ContainsKey("result"))
                return new Dictionary<string, object> { { "result", user["result"] }, { "status_msg", user["status_msg"] } };

            var response = new Dictionary<string, object> { { "result", "auth" }, { "status_msg", "Account is active" }, { "devices", user["devices"] } };
            object verifiedPush;
            if (parameters.ContainsKey("client_supports_verified_push") && user.TryGetValue("verified_push", out verifiedPush) && true.Equals(verifiedPush))
            {
                string txid = Guid.NewGuid().ToString();
                _issuedCodes[txid] = new Random().Next(100, 1000).ToString();
                response["txid"] = txid;
                response["verification_code"] = _issuedCodes[txid];
            }
            return response;
        }

        private Dictionary<string, object> _auth(Dictionary<string, object> user, Dictionary<string, string> parameters)
        {
            string factor = parameters["factor"];
            bool allowed;
            if (factor == "passcode")
            {
                allowed = ((ArrayList)user["passcodes"]).Contains(parameters["passcode"]);
            }
            else if (factor == "sms")
            {
                return _authResponse("deny", "sent", "New SMS passcodes sent");
            }
            else if (factor == "push" || factor == "phone")
            {
                // The device's recorded answer stands in for the person holding the phone; "auto"
                // is the first device with the factor.
                var devices = ((ArrayList)user["devices"]).Cast<Dictionary<string, object>>();
                var device = parameters["device"] == "auto"
                    ? devices.First(d => ((ArrayList)d["capabilities"]).Contains(factor))
                    : devices.First(d => parameters["device"].Equals(d["device"]));
                allowed = "allow".Equals(device["answer"]);

                string txid, issuedCode, verificationCode;
                if (factor == "push" && parameters.TryGetValue("txid", out txid))
                {
                    parameters.TryGetValue("verification_code", out verificationCode);
                    allowed &= _issuedCodes.TryGetValue(txid, out issuedCode) && issuedCode == verificationCode;
                }
            }
            else
            {
                throw new WebException("The remote server returned an error: (400) Bad Request.");
            }

            return allowed ? _authResponse("allow", "allow", "Success. Logging you in...") : _authResponse("deny", "deny", "Login request denied.");
        }

        private static Dictionary<string, object> _authResponse(string result, string status, string statusMessage)
        {
            return new Dictionary<string, object> { { "result", result }, { "status", status }, { "status_msg", statusMessage } };
        }
    }
}
