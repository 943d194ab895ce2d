/*
 * Runs a second-factor login check for the current Windows user and returns a process exit status.
 * The constructor resolves the context argument, reads machine settings and then per-user
 * overrides from the registry, and builds a logger, an API client and a command window chosen by
 * context, arguments and input redirection. Authenticate calls check and preauth, and when preauth
 * answers auth it repeats the auth call up to the Prompts setting, mapping allow to 0 and other
 * outcomes to 1. The shared _settings dictionary is filled before the client and command window
 * are built, and _createCommandWindow can lower its Prompts entry afterwards.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections.Generic;
using Valnovan;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using ValnovanUtil;
using System.IO;
using System.Linq;

namespace Valnovan
{
    public class LoginValnovan
    {
        /// <summary>
        /// Passed as the timeout argument only for preauth; the check and auth calls pass 0
        /// instead.
        /// </summary>
        private const int PREAUTH_CALL_TIMEOUT = 10 * 1000;
        /// <summary>
        /// Upper bound for the Prompts setting; larger registry values are clamped to 3.
        /// </summary>
        private const int MAX_PROMPTS = 3;

        private ValnovanApi _client;
        protected Dictionary<string, object> _settings;
        protected IValnovanLogger _logger;
        protected IValnovanCommandWindow _commandWindow;

        /// <summary>
        /// With no arguments, the context falls back to CommandLine.
        /// </summary>
        public LoginValnovan() : this(new Dictionary<string, string>()) { }

        public LoginValnovan(Dictionary<string, string> args)
        {
            // _GetContext also writes the default back into args, so later lookups on the same
            // dictionary see it.
            string context = _GetContext(args);

            // Ensure it's a supported context
            if (!_validateContext(context))
            {
                // Validation lower-cases the name, but the original spelling is kept for the log
                // file name and the user agent.
                throw new Exception("The context " + context + " is not supported.  Exiting.");
            }

            // _settings is still null here, so this first logger takes its level straight from the
            // machine registry through _getLogLevel.
            _logger = _createLogger(context);
            _settings = _loadSettings(context);
            // Made again now that the settings hold the user's LogLevel override.
            _logger = _createLogger(context);
            // The client reads IKey, Host and EnableCertPinning from _settings, so it must come
            // after _loadSettings.
            _client = _createClient(context);

            // Built last because it may overwrite the Prompts entry in _settings with 1 for
            // non-interactive windows.
            _commandWindow = _createCommandWindow(args);
        }

        /// <summary>
        /// Any exception, including an unsupported context thrown by the constructor, is printed
        /// and mapped to -1; otherwise the status from Authenticate is returned.
        /// </summary>
        static int Main(string[] args)
        {
            int resultStatus;
            try
            {
                var argDict = ParseArguments(args);
                var loginValnovan = new LoginValnovan(argDict);
                // The current Windows identity name is the login name, subject to UPN conversion
                // in _getValnovanUsername.
                string userName = WindowsIdentity.GetCurrent().Name;
                resultStatus = loginValnovan.Authenticate(userName);

                // argDict already holds the context stored by the constructor, and the comparison
                // ignores case.
                var isSshContext = string.Equals("ssh", _GetContext(argDict), StringComparison.OrdinalIgnoreCase);
                if (resultStatus == 0 && isSshContext)
                {
                    // A command shell is started only after a successful result in the ssh
                    // context; Main returns without waiting for it.
                    _startCommandProcess();
                }
            }
            catch (Exception unexpected)
            {
                Console.WriteLine("An unexpected error occurred: " + unexpected.Message);
                resultStatus = -1;
            }

            return resultStatus;
        }

        /// <summary>
        /// Only tokens starting with -- become keys, with the prefix removed. The next token is
        /// taken as the value unless it also starts with -- or is missing. For example, --context
        /// ssh --valnovan_auth_option gives context=ssh and valnovan_auth_option=null. A repeated
        /// key keeps the last value, and stray tokens are ignored.
        /// </summary>
        static Dictionary<string, string> ParseArguments(string[] args)
        {
            var argDict = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    var argName = args[i].Substring(2);
                    var argValue = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : null;
                    argDict[argName] = argValue;
                    if (argValue != null)
                    {
                        i++;
                    }
                }
            }
            return argDict;
        }

        static string _GetContext(Dictionary<string, string> args)
        {
            string context;

            if (!args.TryGetValue("context", out context))
            {
                context = "CommandLine";
                args["context"] = context;
            }

            return context;
        }

        static bool _validateContext(string context)
        {
            // The name is lower-cased before the lookup, so --context SSH and --context ssh are
            // checked the same way.
            return ValnovanConstants.SUPPORTED_CONTEXTS.Contains(context.ToLower());
        }

        static void _startCommandProcess()
        {
            // No stream is redirected, so the shell shares this console for input and output.
            var processStartInfo = new ProcessStartInfo("cmd")
            {
                UseShellExecute = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };
            Process.Start(processStartInfo);
        }

        // returns 0 on success 1 for any failure
        public int Authenticate(string username)
        {
            var valnovanUsername = _getValnovanUsername(username);
            _logger.AppendDebugLine("Conducting preauth check for user " + valnovanUsername);
            string result = null, statusMessage = null;
            Dictionary<string, object> preauthResult;

            try
            {
                // Only an exception matters here; the returned check response is discarded.
                // FailOpen applies only to this step, so a failure at preauth or auth still
                // returns 1.
                _checkCall();
            }
            catch (Exception failedCheck)
            {
                _commandWindow.WriteLine("Valnovan precheck failed: " + failedCheck.Message);
                _logger.WriteLine(string.Format("WARNING: Failed to check {0}", failedCheck), LogLevel.ERROR);
                if (_shouldFailOpen())
                {
                    _commandWindow.WriteLine("Allowing access due to FailOpen configuration");
                    return 0;
                }
                return 1;
            }


            _logger.AppendDebugLine(string.Format("Username {0} pulled, about to attempt preauth", valnovanUsername));
            // preauthResult stays null if preauth throws. result then holds a marker string that
            // is not auth, so the null is never indexed, and the switch below reaches its default
            // and the method returns 1.
            preauthResult = null;
            try
            {
                preauthResult = _preAuth(valnovanUsername);
                result = preauthResult["result"] as string;
                // A missing status_msg becomes an empty string.
                statusMessage = preauthResult.ContainsKey("status_msg") ? preauthResult["status_msg"] as string : string.Empty;
            }
            catch (Exception initialUserCheck)
            {
                result = "Preauth exception occurred";
                _logger.WriteLine(string.Format("WARNING: Failed to preauth user {0} - {1}", valnovanUsername, initialUserCheck), LogLevel.ERROR);
            }

            try
            {
                // Preauth might return allow, deny, or auth results.  Process them here.
                if (result == "auth")
                {
                    // Both values come from _getStringValue, so either may be null; _auth forwards
                    // them only when both are present.
                    var verificationCode = _getStringValue(preauthResult, "verification_code");
                    var txid = _getStringValue(preauthResult, "txid");
                    var authResult = _auth(valnovanUsername, CommandWindow.ConvertToList(preauthResult["devices"]), verificationCode, txid);
                    // result and statusMessage now reflect the last auth attempt, replacing the
                    // preauth values.
                    result = authResult["result"] as string;
                    statusMessage = authResult.ContainsKey("status_msg") ? authResult["status_msg"] as string : string.Empty;
                }

                // Only allow leads to a 0 return. A preauth deny or enroll arrives here unchanged
                // and ends as an exception caught below.
                switch (result)
                {
                    case "allow":
                        _logger.WriteLine(string.Format("Auth succeeded for {0}", valnovanUsername), LogLevel.INFO);
                        _commandWindow.WriteLine("Authentication Request Accepted");
                        _logger.AppendDebugLine("Valnovan MFA completed, exiting LoginValnovan");
                        break;
                    case "deny":
                        _logger.WriteLine("Authentication denied", LogLevel.ERROR);
                        _commandWindow.WriteLine("Unexpected Authentication Issue:  " + statusMessage);
                        // Throwing sends deny through the same catch as every other failure, so
                        // the status is 1.
                        throw new Exception("Authentication denied");
                    default:
                        _logger.WriteLine(string.Format("auth unexpected response: {0} ({1})", result, statusMessage), LogLevel.ERROR);
                        _commandWindow.WriteLine("Unexpected Authentication Issue:  " + statusMessage);
                        throw new Exception("Unexpected result value: " + result);
                }
            }
            catch (Exception failedAuth)
            {
                _logger.WriteLine(string.Format("WARNING: Failed to auth user {0} - {1}", valnovanUsername, failedAuth), LogLevel.ERROR);
                _commandWindow.WriteLine("Failed to auth user " + valnovanUsername + " - " + failedAuth.Message);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Uses the stored LogLevel once settings are loaded and the registry value before that;
        /// the file name embeds the context, so context ssh logs to ValnovanWinssh.log.
        /// </summary>
        protected virtual IValnovanLogger _createLogger(string context)
        {
            return Logger.Create(
                Logger.TargetDirectoryType.FOR_USER,
                null,
                "ValnovanWin" + context + ".log", (LogLevel)(_settings == null ? _getLogLevel() : (int)_settings["LogLevel"])
                );
        }

        /// <summary>
        /// Throws on an empty or absent SKey before any attempt to unprotect it; originator is the
        /// context and only affects the user agent.
        /// </summary>
        protected virtual ValnovanApi _createClient(string originator)
        {
            string encryptedSKey = _getSKey();
            if (string.IsNullOrEmpty(encryptedSKey))
            {
                throw new Exception("SKey is empty or missing");
            }

            string skey = ValnovanUtil.UnProtectRegistryValue(encryptedSKey, new ValnovanSecretProtection());

            return new ValnovanApi(_settings["IKey"] as string,
                               skey,
                               _settings["Host"] as string,
                               _getUserAgentString(originator),
                               (bool)_settings["EnableCertPinning"]
                              );
        }

        /// <summary>
        /// Checks run in a fixed order. sftp or ssh_powershell contexts get a silent
        /// NullCommandWindow. Otherwise a supplied option is used through ReadOnlyCommandWindow
        /// only when AutoPush is off, and redirected input also gets a ReadOnlyCommandWindow. Only
        /// the remaining case reads the console, so with AutoPush on, a supplied option and a
        /// console, the option is ignored.
        /// </summary>
        protected virtual IValnovanCommandWindow _createCommandWindow(Dictionary<string, string> args)
        {
            var authOption = _getAuthOption(args);

            if (_requiresNullCommandWindow())
            {
                _settings["Prompts"] = 1; // For SFTP, we'll do just a single prompt for now
                authOption = authOption ?? "1"; // auto-push / default value
                return new NullCommandWindow(authOption);
            }

            else if (!_shouldAutoPush() && authOption != null)
            {
                // Prompts is forced to 1 here too, so the supplied option is used for a single
                // attempt.
                _settings["Prompts"] = 1;
                return new ReadOnlyCommandWindow(authOption);
            }

            else if (isConsoleInputRedirected())
            {
                // For Non-sftp users, we will do single prompt as well
                _settings["Prompts"] = 1;
                authOption = authOption ?? "1"; // auto-push / default value
                // The default 1 is read only when the first attempt is not an auto-push and
                // options exist; it then selects the first listed option.
                var window = new ReadOnlyCommandWindow(authOption);
                window.WriteLine("Input is redirected.  Using non-interactive authentication.");
                return window;
            }
            else {
                return new CommandWindow();
            }
        }

        protected virtual Dictionary<string, object> _checkCall()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            // Sends a GET with no parameters and a timeout argument of 0.
            return _client.JSONApiCall<Dictionary<string, object>>("GET", "/auth/v2/check", parameters, 0, DateTime.UtcNow);
        }

        protected virtual Dictionary<string, object> _preAuthCall(Dictionary<string, string> parameters, int timeout)
        {
            return _client.JSONApiCall<Dictionary<string, object>>("POST", "/auth/v2/preauth", parameters, timeout, DateTime.UtcNow);
        }

        protected virtual Dictionary<string, object> _authCall(Dictionary<string, string> parameters)
        {
            return _client.JSONApiCall<Dictionary<string, object>>("POST", "/auth/v2/auth", parameters, 0, DateTime.UtcNow);
        }

        /// <summary>
        /// display_name is absent from the automatic push/auto and passcode parameter sets, so the
        /// message then falls back to the word phone. The verification code appears only when _auth
        /// copied it in, and any other factor, such as passcode, gets the generic message.
        /// </summary>
        protected virtual void _WriteAuthenticationInfo(Dictionary<string, string> parameters)
        {
            string deviceInfo;
            if (!parameters.TryGetValue("display_name", out deviceInfo))
            {
                deviceInfo = "phone";
            }

            if (parameters["factor"] == "push")
            {
                string verificationCode;
                if (parameters.TryGetValue("verification_code", out verificationCode))
                {
                    _commandWindow.WriteLine("Pushed a login request to device " + deviceInfo + ".  Verification code: " + verificationCode);
                }
                else
                {
                    _commandWindow.WriteLine("Pushed a login request to device " + deviceInfo + " ...");
                }
            }
            else if (parameters["factor"] == "phone")
            {
                _commandWindow.WriteLine("Calling " + deviceInfo);
            }
            else
            {
                _commandWindow.WriteLine("Sending authentication request");
            }
        }

        /// <summary>
        /// When the policy key cannot be opened, the null-conditional reads give empty IKey and
        /// Host. The Safe helpers return their defaults in that case, because their GetValue call
        /// on a null handle throws and is caught.
        /// </summary>
        protected virtual Dictionary<string, object> _loadSettings(string context)
        {
            Dictionary<string, object> settings = new Dictionary<string, object>();
            settings["context"] = context;

            // HKLM
            using (RegistryKey keyHandle = Registry.LocalMachine.OpenSubKey(ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH))
            {
                settings["IKey"] = keyHandle?.GetValue("IKey", "").ToString() ?? "";
                settings["Host"] = keyHandle?.GetValue("Host", "").ToString() ?? "";

                // Defaults are FailOpen off, hostname in push prompt on, UPN usernames off,
                // AutoPush on and certificate pinning on.
                settings["FailOpen"] = SafeGetDwordEncodedBool(keyHandle, "FailOpen", false);
                settings["ShowHostnameInPushPrompt"] = SafeGetDwordEncodedBool(keyHandle, "ShowHostnameInPushPrompt", true);
                settings["UseUpnUsername"] = SafeGetDwordEncodedBool(keyHandle, "UseUpnUsername", false);

                settings["AutoPush"] = SafeGetDwordEncodedBool(keyHandle, "AutoPush", true);

                // Prompts defaults to 1 and is capped at MAX_PROMPTS; LogLevel defaults to INFO
                // and is capped at DEBUG. Neither has a lower bound, so a stored 0 is kept.
                settings["Prompts"] = SafeGetIntegerValue(keyHandle, "Prompts", MAX_PROMPTS, 1);
                settings["LogLevel"] = SafeGetIntegerValue(keyHandle, "LogLevel", (int)LogLevel.DEBUG, (int)LogLevel.INFO);
                settings["EnableCertPinning"] = SafeGetDwordEncodedBool(keyHandle, "EnableCertPinning", true);
            }

            // User values are applied last, so they override AutoPush, Prompts and LogLevel; all
            // other settings come only from the machine key.
            _loadUserSettings(settings);

            return settings;
        }

        /// <summary>
        /// An override is applied only when the value exists. An AutoPush value that is present but
        /// not a DWORD falls back to false here, not to the machine value, so a string 1 turns
        /// AutoPush off.
        /// </summary>
        protected virtual void _loadUserSettings(Dictionary<string, object> settings)
        {
            // HKCU
            using (RegistryKey keyHandle = Registry.CurrentUser.OpenSubKey(ValnovanConstants.REGISTRY_CURRENT_USER_KEY_PATH))
            {
                if (keyHandle == null) return;

                if (keyHandle.GetValue("AutoPush") != null)
                {
                    settings["AutoPush"] = SafeGetDwordEncodedBool(keyHandle, "AutoPush");
                }
                if (keyHandle.GetValue("Prompts") != null)
                {
                    settings["Prompts"] = SafeGetIntegerValue(keyHandle, "Prompts", MAX_PROMPTS, 1);
                }
                if (keyHandle.GetValue("LogLevel") != null)
                {
                    settings["LogLevel"] = SafeGetIntegerValue(keyHandle, "LogLevel", (int)LogLevel.DEBUG, (int)LogLevel.INFO);
                }
            }
        }

        /// <summary>
        /// Used only while _settings is null during the first _createLogger call; a missing key
        /// gives INFO.
        /// </summary>
        protected virtual int _getLogLevel()
        {
            using (RegistryKey keyHandle = Registry.LocalMachine.OpenSubKey(ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH))
            {
                if (keyHandle == null)
                    return (int)LogLevel.INFO; // Default to INFO if key handle cannot be opened

                return SafeGetIntegerValue(keyHandle, "LogLevel", (int)LogLevel.DEBUG, (int)LogLevel.INFO);
            }
        }

        protected virtual string _getSKey()
        {
            // Reads from a different machine key path than the policy settings; a missing key or
            // value gives an empty string, which _createClient rejects.
            RegistryKey keyHandle = Registry.LocalMachine.OpenSubKey(ValnovanConstants.REGISTRY_LOCAL_MACHINE_KEY_PATH);
            if (keyHandle == null)
                return ""; // Default to empty string if key handle cannot be opened

            return keyHandle.GetValue("SKey", "").ToString();
        }

        protected virtual bool _shouldFailOpen()
        {
            return (bool)_settings["FailOpen"];
        }

        protected virtual bool _shouldAutoPush()
        {
            return (bool)_settings["AutoPush"];
        }

        protected virtual int _prompts()
        {
            // Allow user to override number of retries on failure with the control panel
            return (int)_settings["Prompts"];
        }

        protected virtual string _getValnovanUsername(string username)
        {
            // Conversion is delegated to ValnovanUtil.GetUpnUsername; otherwise the Windows name
            // is used unchanged.
            if ((bool)_settings["UseUpnUsername"])
            {
                return ValnovanUtil.GetUpnUsername(username, _logger);
            }
            return username;
        }

        protected virtual bool isConsoleInputRedirected()
        {
            return Console.IsInputRedirected;
        }

        /// <summary>
        /// Requests verified push only outside the sftp and ssh_powershell contexts. A result that
        /// is empty or not a string throws. deny, enroll and allow all fall through to the auth
        /// case and return the response, so only an unknown result throws here, and Authenticate
        /// makes the final decision.
        /// </summary>
        protected Dictionary<string, object> _preAuth(string username)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["username"] = username;
            if (_supportsVerifiedPush())
            {
                parameters["client_supports_verified_push"] = "1";
            }

            Dictionary<string, object> preauthResult = _preAuthCall(parameters, PREAUTH_CALL_TIMEOUT);

            var result = preauthResult["result"] as string;
            var statusMessage = preauthResult.ContainsKey("status_msg") ? preauthResult["status_msg"] as string : string.Empty;
            if (string.IsNullOrEmpty(result))
            {
                _logger.WriteLine("Preauth result element missing or empty", LogLevel.ERROR);
                throw new Exception("result element missing or empty");
            }


            _logger.AppendDebugLine(string.Format("preauth response: {0} ({1})", result, statusMessage));

            switch (result)
            {
                // It's extremely important that we exit and fail to login if we are denied access
                case "deny":
                    _logger.WriteLine(string.Format("Preauthentication denied for user {0}", username), LogLevel.ERROR);
                    goto case "auth"; // Ensures message is displayed to user who attempted login
                case "enroll":
                    _logger.WriteLine(string.Format("Preauthentication user {0} does not exist", username), LogLevel.ERROR);
                    object enrollPortalUrl;
                    // The enrollment link is printed only when the entry exists and holds a
                    // non-empty string.
                    if (preauthResult.TryGetValue("enroll_portal_url", out enrollPortalUrl))
                    {
                        string enrollPortalString = _getStringValue(preauthResult, "enroll_portal_url");
                        if (!string.IsNullOrEmpty(enrollPortalString))
                        {
                            _commandWindow.WriteLine("Please enroll at " + enrollPortalString);
                        }
                    }
                    goto case "auth"; // Want to make sure they see their message
                case "allow":
                    _logger.WriteLine(string.Format("Unknown user {0} attempted preauth.  Access is permitted by active Valnovan policy.", parameters["username"]), LogLevel.INFO);
                    goto case "auth"; // while we're authed, we could still want them to enroll
                case "auth":
                    // auth and allow will do different things, and we want to log both, so we'll take no action here
                    return preauthResult;
                default:
                    _logger.WriteLine(string.Format("Preauth unexpected response: {0} ({1})", result, statusMessage), LogLevel.ERROR);
                    throw new Exception("Unexpected result value: " + result);
            }
        }

        /// <summary>
        /// Makes up to Prompts auth calls: the first uses the AutoPush setting, and later ones
        /// always prompt. The loop stops at the first result other than deny; after each deny the
        /// status message is shown and, if attempts remain, another is made. With Prompts 3 and
        /// AutoPush on, attempt 1 auto-pushes and a deny leads to attempts 2 and 3 with the option
        /// list. With Prompts 0 or less no call is made and null is returned.
        /// </summary>
        protected Dictionary<string, object> _auth(string username, List<object> devices, string verificationCode = null, string txid = null)
        {
            /* auth
             * For each auth result, log the response and then assign the resulting status.
             * For authentication results, the status is logged with the response.
             * For unexpected results, an exception is thrown which is caught in Authenticate.
            */

            Dictionary<string, object> authResult = null;
            int prompts = _prompts();
            var autopush = _shouldAutoPush();

            for (int i = 0; i < prompts; i++)
            {
                if (i > 0)
                {
                    autopush = false; // want to do a prompt now
                    _commandWindow.WriteLine("Retrying authentication");
                }

                string statusMessage = null;

                var parameters = _commandWindow.GetAuthParameters(devices, autopush);
                // username is set after the window builds its parameters, so it always comes from
                // the caller.
                parameters["username"] = username;
                // The verification code and txid are forwarded only as a pair.
                if (verificationCode != null && txid != null)
                {
                    parameters["verification_code"] = verificationCode;
                    parameters["txid"] = txid;
                }

                // Optional hostname info is added before the message and the call, so it is sent
                // with every attempt.
                _addOptionalAuthParameters(parameters);
                _WriteAuthenticationInfo(parameters);

                authResult = _authCall(parameters); // <-- This thing waits for a response before continuing

                string result = authResult["result"] as string;
                string status = authResult.ContainsKey("status") ? authResult["status"] as string : string.Empty;
                statusMessage = authResult.ContainsKey("status_msg") ? authResult["status_msg"] as string : string.Empty;

                // The response is logged only after the result is known to be present.
                if (string.IsNullOrEmpty(result))
                {
                    _logger.WriteLine("auth result element missing or empty", LogLevel.ERROR);
                    throw new Exception("auth result element missing or empty");
                }

                _logger.WriteLine(string.Format("auth response: {0} ({1}): {2}", result, status, statusMessage), LogLevel.INFO);


                if (!"deny".Equals(result))
                {
                    break;
                }
                _commandWindow.WriteLine(statusMessage);
            }
            return authResult;
        }

        /// <summary>
        /// Adds pushinfo as Host=&lt;name&gt; when ShowHostnameInPushPrompt is on; host WS01 gives
        /// Host=WS01. A hostname lookup error is only logged at debug level and the parameter is
        /// left out, so authentication continues.
        /// </summary>
        protected void _addOptionalAuthParameters(Dictionary<string, string> parameters)
        {
            if (!(bool)_settings["ShowHostnameInPushPrompt"])
            {
                return;
            }

            string hostname = null;
            try
            {
                hostname = _getHostName();
            }
            catch (SocketException error)
            {
                _logger.AppendDebugLine("Error getting hostname: " + error.Message);
            }
            catch (Exception error)
            {
                _logger.AppendDebugLine("Unexpected error getting hostname: " + error.Message);
            }

            if (!string.IsNullOrEmpty(hostname))
            {
                parameters["pushinfo"] = "Host=" + hostname;
            }
        }

        protected virtual string _getHostName()
        {
            return Dns.GetHostName();
        }


        protected virtual string _getUserAgentString(string context)
        {
            var additionalFields = new Dictionary<string, string>();
            additionalFields["Context"] = context;

            string clientName = Assembly.GetExecutingAssembly().GetName().Name;
            string clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return ValnovanApi.FormatUserAgent(clientName + "/" + context + "/" + clientVersion, additionalFields);
        }

        /// <summary>
        /// Only DWORD values, read back as int, count: any nonzero value is true, so 2 gives true.
        /// Missing values, other types, and any exception, including a null key handle, leave the
        /// default.
        /// </summary>
        private bool SafeGetDwordEncodedBool(RegistryKey keyHandle, string settingName, bool defaultValue = false)
        {
            object value;
            bool booleanValue = defaultValue;

            try
            {
                value = keyHandle.GetValue(settingName);
                if (value != null && value is int)
                {
                    booleanValue = (int)value != 0;
                }
            }
            catch
            {
                // Normal behavior; all settings generated via the new setup MSI will conform to DWORD: 0 or 1.
                // All settings prior to this change were added with the Strings type, and no BOOL type existed.
            }

            return booleanValue;
        }

        /// <summary>
        /// Only DWORD values are read; other types and errors keep the default. Values above
        /// maxValue are clamped with a warning, so Prompts 5 becomes 3. The logger null check
        /// matters because _getLogLevel calls this while the first logger is still being built.
        /// </summary>
        private int SafeGetIntegerValue(RegistryKey keyHandle, string settingName, int maxValue, int defaultValue = 1)
        {
            object value;
            int intValue = defaultValue;

            try
            {
                value = keyHandle.GetValue(settingName);
                if (value != null && value is int)
                {
                    intValue = (int)value;
                }
            }
            catch
            {
            }

            if (intValue > maxValue)
            {
                if (_logger != null)
                {
                    _logger.WriteLine(String.Format("Value for {0} exceeded maximum.  Setting to {1}", settingName, maxValue), LogLevel.WARNING);
                }
                intValue = maxValue;
            }

            return intValue;
        }

        /// <summary>
        /// Returns null for a missing key; a present value is cast directly to string.
        /// </summary>
        private string _getStringValue(Dictionary<string, object> settings, string key)
        {
            object value;
            if (settings.TryGetValue(key, out value))
            {
                return (string)value;
            }
            return null;
        }

        /// <summary>
        /// A NullCommandWindow discards all output, so a verification code could not be displayed
        /// there.
        /// </summary>
        private bool _supportsVerifiedPush()
        {
            return !_requiresNullCommandWindow();
        }

        /// <summary>
        /// context is always present because _loadSettings stores it; the match on sftp and
        /// ssh_powershell ignores case.
        /// </summary>
        private bool _requiresNullCommandWindow()
        {
            object context;
            if (_settings.TryGetValue("context", out context))
            {
                if (string.Equals("sftp", (string)context, StringComparison.OrdinalIgnoreCase) 
                    || string.Equals("ssh_powershell", (string)context, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the argument is absent. If it is present but empty, or has no value
        /// because ParseArguments stored null, it becomes 1.
        /// </summary>
        private string _getAuthOption(Dictionary<string, string> args)
        {
            string authOption;
            if (args.TryGetValue("valnovan_auth_option", out authOption))
            {
                if (string.IsNullOrEmpty(authOption))
                {
                    authOption = "1"; // Default to auto
                }
                return authOption;
            }
            return null;
        }
    }
}
