/*
 * Gathers the strings the program shares: preauth result values, registry locations and value
 * names for configuration, request and response field keys, authentication factor and device
 * property names, and the invocation contexts it recognizes, so every caller compares against one
 * spelling.
 */
using System.Collections.Generic;

namespace Valnovan
{
    public static class ValnovanConstants
    {
        public const string CMD = "cmd";
        /// <summary>
        /// Possible values of a preauth result; callers compare the response's result field against
        /// these, so each must match the service's spelling exactly.
        /// </summary>
        public const string PREAUTH_RESULT_AUTH = "auth";
        public const string PREAUTH_RESULT_ALLOW = "allow";
        public const string PREAUTH_RESULT_DENY = "deny";
        public const string PREAUTH_RESULT_ENROLL = "enroll";
        /// <summary>
        /// The machine and current-user paths are the same subkey, so which hive gets read depends
        /// on the caller; the policy path sits under Policies, where group policy values usually
        /// live.
        /// </summary>
        public const string REGISTRY_LOCAL_MACHINE_KEY_PATH = @"SOFTWARE\MelmeRex\ValnovanCommandLineProtection";
        public const string REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH = @"SOFTWARE\Policies\MelmeRex\ValnovanCommandLineProtection";
        public const string REGISTRY_CURRENT_USER_KEY_PATH = @"SOFTWARE\MelmeRex\ValnovanCommandLineProtection";
        public const string ENTROPY_STRING = "ValnovanCommandLineProtection";
        public const string CONTEXT_STRING = "Context";
        public const string USER_NAME_PARAMETER = "username";
        public const string STATUS_MESSAGE_PARAMETER = "status_msg";
        public const string STATUS_PARAMETER = "status";
        public const string RESULT_PARAMETER = "result";
        public const string AUTH_PUSHINFO_PARAMETER = "pushinfo";

        /// <summary>
        /// Names of individual values under the keys above; ValueName_ApiHost is "Host", the same
        /// literal ValidateSecret reads directly.
        /// </summary>
        public const string ValueName_IKey = "IKey";
        public const string ValueName_SKey = "SKey";
        public const string ValueName_ApiHost = "Host";
        public const string ValueName_FailOpen = "FailOpen";
        public const string ValueName_UseUpnUsername = "UseUpnUsername";
        public const string ValueName_AutoPush = "AutoPush";
        public const string ValueName_Prompts = "Prompts";
        public const string ValueName_LogLevel = "LogLevel";
        public const string ValueName_ShowHostnameInPushPrompt = "ShowHostnameInPushPrompt";
        public const string ValueName_EnableCertPinning = "EnableCertPinning";

        /// <summary>
        /// Factor names sent with an authentication request.
        /// </summary>
        public const string AUTH_DEVICE_FACTOR_PHONE = "phone";
        public const string AUTH_DEVICE_FACTOR_SMS = "sms";
        public const string AUTH_DEVICE_FACTOR_MOBILE_OTP = "mobile_otp";
        public const string AUTH_DEVICE_FACTOR_PUSH = "push";
        public const string AUTH_DEVICE_FACTOR_PASSCODE = "passcode";
        public const string AUTH_DEVICE_FACTOR_AUTO = "auto";

        /// <summary>
        /// Property keys looked up in device entries and authentication responses, plus argument
        /// names for context and auth option.
        /// </summary>
        public const string AUTH_DEVICE_DISPLAY_NAME_PROPERTY = "display_name";
        public const string AUTH_DEVICE_NAME_PROPERTY = "name";
        public const string AUTH_DEVICE_CAPABILITIES = "capabilities";
        public const string AUTH_DEVICE_TYPE_PROPERTY = "type";
        public const string AUTH_DEVICE_PROPERTY = "device";
        public const string AUTH_DEVICES_PROPERTY = "devices";
        public const string AUTH_DEVICE_FACTOR = "factor";
        public const string AUTH_USERNAME_PROPERTY = "username";
        public const string AUTH_DEVICE_ENROLL_PORTAL_URL_PROPERTY = "enroll_portal_url";
        public const string AUTH_DEVICE_VERIFICATION_CODE = "verification_code";
        public const string AUTH_DEVICE_TXID = "txid";
        public const string AUTH_DEVICE_CLIENT_SUPPORTS_VERIFIED_PUSH = "client_supports_verified_push";
        public const string AUTH_OPTION_DISPLAY_STRING = "optionDisplayString";
        public const string ARGUMENT_CONTEXT = "context";
        public const string ARGUMENT_VALNOVAN_AUTH_OPTION = "valnovan_auth_option";

        /// <summary>
        /// CONTEXT_DEFAULT_VALUE keeps mixed case "CommandLine", while the other contexts are all
        /// lowercase.
        /// </summary>
        public const string CONTEXT_DEFAULT_VALUE = "CommandLine";
        public const string CONTEXT_SSH = "ssh";
        public const string CONTEXT_SFTP = "sftp";
        public const string CONTEXT_POWERSHELL = "powershell";
        public const string CONTEXT_SSH_POWERSHELL = "ssh_powershell";

        /// <summary>
        /// A List cannot be const, hence a static field. Every entry is lowercase, the default
        /// stored as "commandline", and List.Contains compares strings case-sensitively, so
        /// "CommandLine" only matches once lowercased.
        /// </summary>
        public static List<string> SUPPORTED_CONTEXTS = new List<string> { CONTEXT_SSH, CONTEXT_SFTP, CONTEXT_POWERSHELL, CONTEXT_SSH_POWERSHELL, CONTEXT_DEFAULT_VALUE.ToLower() };
    }
}
