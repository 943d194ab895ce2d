/*
 * Turns a list of enrolled devices into numbered second-factor choices, prompts for one, and
 * returns the parameter set for an authentication request. GetAuthParameters first builds the
 * choices with _collectSupportedAuthOptions. When auto-push is requested or no choice exists, it
 * returns an automatic push without reading input. Otherwise it prints the numbered list and loops
 * in _readOptionAndGetAuthParameters until a reply is a valid passcode or option number. Console
 * output and input go through virtual Write, WriteLine and ReadLine, and EchoOption,
 * ShouldDisplayOptions and IsSupportedFactor are virtual hooks, so subclasses can change where
 * answers come from and which factors are offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valnovan
{
    public class CommandWindow : IValnovanCommandWindow
    {
        /// <summary>
        /// A passcode is either 3 to 10 digits or exactly 44 characters drawn from the listed
        /// lowercase letters; the anchors require the whole reply to match, so surrounding text
        /// makes it fail.
        /// </summary>
        private const string PASSCODE_PATTERNS = "^(\\d{3,10}|[cbdefghijklnrtuv]{44})$";

        /// <summary>
        /// Prefers the display_name entry and falls back to name only when display_name is absent;
        /// a present but null or non-string value, or neither key, gives null.
        /// </summary>
        public static string GetDisplayName(Dictionary<string, object> device)
        {
            object displayInfo;
            if (!device.TryGetValue("display_name", out displayInfo))
            {
                device.TryGetValue("name", out displayInfo);
            }
            return displayInfo as string;
        }

        /// <summary>
        /// Accepts either an ArrayList, copied into a new List&lt;object&gt;, or a
        /// List&lt;object&gt;, returned as the same instance; any other type throws
        /// InvalidCastException, and null passes through as null.
        /// </summary>
        public static List<object> ConvertToList(object listOrArrayList)
        {
            // An empty object may come through as an array list
            if (listOrArrayList is System.Collections.ArrayList)
            {
                // Empty array lists return an empty list
                return ((System.Collections.ArrayList)listOrArrayList).Cast<object>().ToList();
            }
            return (List<object>)listOrArrayList;
        }

        /// <summary>
        /// Builds the choices first, so an empty device list, or devices with no phone-type
        /// entries, also lead to the push/auto pair, with nothing printed or read.
        /// </summary>
        public virtual Dictionary<string, string> GetAuthParameters(List<object> devices, bool autoPush)
        {
            var supportedOptions = _collectSupportedAuthOptions(devices);
            if (autoPush || supportedOptions.Count == 0)
            {
                return new Dictionary<string, string>()
                {
                    { "factor", "push" },
                    { "device", "auto" }
                };
            }

            else if (ShouldDisplayOptions(supportedOptions.Count))
            {
                WriteLine("Enter a passcode or select one of the following options:");
                WriteLine();
                // Numbers start at 1, matching _readOptionAndGetAuthParameters, which subtracts 1
                // to index the list; the third entry is printed as 3.
                for (int i = 0; i < supportedOptions.Count; i++)
                {
                    var device = supportedOptions[i];
                    WriteLine(String.Format("{0}. {1}", i + 1, device["optionDisplayString"]));
                }
            }

            // The prompt is printed even when ShouldDisplayOptions suppressed the list, since a
            // passcode can still be entered.
            WriteLine();
            Write("Passcode or option: ");
            return _readOptionAndGetAuthParameters(supportedOptions);
        }

        public virtual void Write(string text)
        {
            Console.Write(text);
        }

        public virtual void WriteLine()
        {
            Console.WriteLine();
        }

        public virtual void WriteLine(string text)
        {
            Console.WriteLine(text);
        }

        public virtual string ReadLine()
        {
            // Surrounding whitespace is trimmed, so a reply like " 2 " parses as option 2.
            return Console.ReadLine().Trim();
        }

        protected virtual void EchoOption(string value)
        {
            // The command prompt already handles echoing this back
            // This will be overridden by any inheriting class that needs to echo the option itself
            return;
        }

        /// <summary>
        /// Base windows always list the options; subclasses can return false to skip the list while
        /// still reading a reply.
        /// </summary>
        protected virtual bool ShouldDisplayOptions(int numberOfOptions)
        {
            return true;
        }

        protected virtual bool IsSupportedFactor(string factor)
        {
            // mobile_otp has no current use case.  However, if we do add support, it needs to revert to the
            // on-device type rather than the typed in code type, so we can't just add it arbitrarily
            if (string.Equals("mobile_otp", factor, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so MOBILE_OTP is rejected too; every other factor
                // is accepted at this level.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Factor names are compared case-sensitively; a device named Office with factor sms yields
        /// "Use Office to authenticate using sms".
        /// </summary>
        private string _optionString(string deviceDisplayName, string factor)
        {
            if ("push".Equals(factor))
            {
                return "Send push to " + deviceDisplayName;
            }
            else if ("phone".Equals(factor))
            {
                return "Phone call to " + deviceDisplayName;
            }

            return "Use " + deviceDisplayName + " to authenticate using " + factor;
        }

        /// <summary>
        /// Loops until one reply is accepted and re-prints the prompt after each rejection; there
        /// is no attempt limit inside this loop. supportedOptions is never empty here, because
        /// GetAuthParameters returns earlier in that case.
        /// </summary>
        private Dictionary<string, string> _readOptionAndGetAuthParameters(IList<Dictionary<string, string>> supportedOptions)
        {
            var authParameters = new Dictionary<string, string>();
            bool thereIsAnAcceptableResponse = false;
            do
            {
                var response = ReadLine();
                // EchoOption runs before validation, so windows that echo show rejected replies as
                // well.
                EchoOption(response);

                // Anything larger than the numbers we've outputted is only acceptable if it is a passcode
                if (response.Length > supportedOptions.Count.ToString().Length)
                {
                    // The split is by length against the digit count of the option total. With 3
                    // options, "2" goes to option parsing, "12" fails the passcode pattern, and
                    // "123456" is accepted as a passcode. With 12 options, "12" is an option and
                    // "123" a passcode.
                    Regex regex = new Regex(PASSCODE_PATTERNS);
                    Boolean validPasscode = regex.IsMatch(response);

                    if (validPasscode)
                    {
                        thereIsAnAcceptableResponse = true;
                        // A passcode result carries only passcode and factor, with no device
                        // entry.
                        authParameters["passcode"] = response;
                        authParameters["factor"] = "passcode";
                    }
                    else
                    {
                        WriteLine("Invalid passcode.  Try again");
                    }
                }
                // Otherwise the response must be valid integer within the range of list of options. It will be a single digit mostly
                else
                {
                    // An empty reply reaches this branch and fails TryParse, as does a short
                    // non-numeric reply such as "a".
                    var optionNum = 0;
                    if (!Int32.TryParse(response, out optionNum) || optionNum <= 0 || optionNum > supportedOptions.Count)
                    {
                        WriteLine("Invalid option.  Try again");
                        thereIsAnAcceptableResponse = false;
                    }
                    else
                    {
                        thereIsAnAcceptableResponse = true;
                        var option = supportedOptions[optionNum - 1];
                        // Copies only the three fields used by the auth request;
                        // optionDisplayString stays behind.
                        authParameters["factor"] = option["factor"];
                        authParameters["device"] = option["device"];
                        authParameters["display_name"] = option["display_name"];
                    }
                }

                if (!thereIsAnAcceptableResponse)
                {
                    WriteLine();
                    Write("Passcode or option: ");
                }
            } while (!thereIsAnAcceptableResponse);

            return authParameters;
        }

        /// <summary>
        /// Only devices whose type is exactly the string phone produce options, in device order and
        /// then capability order, which is the numbering shown to the user. Each device must be a
        /// Dictionary&lt;string, object&gt; with a device entry, since both are cast or indexed
        /// directly.
        /// </summary>
        private IList<Dictionary<string, string>> _collectSupportedAuthOptions(List<object> devices)
        {
            var options = new List<Dictionary<string, string>>();
            for (int counter = 0; counter < devices.Count; counter++)
            {
                var device = (Dictionary<string, object>)devices[counter];

                object type;
                device.TryGetValue("type", out type);
                if ("phone".Equals(type))
                {
                    object capabilitiesList;
                    if (device.TryGetValue("capabilities", out capabilitiesList))
                    {
                        // Each capability is cast to string. auto and factors rejected by
                        // IsSupportedFactor are skipped, so a device can contribute zero options.
                        foreach (string factor in ConvertToList(capabilitiesList))
                        {
                            // Auto is not an option that a human can select
                            if (factor.Equals("auto") || !IsSupportedFactor(factor))
                                continue;

                            var option = new Dictionary<string, string>();
                            string deviceDisplayName = GetDisplayName(device);
                            option["display_name"] = deviceDisplayName;
                            option["optionDisplayString"] = _optionString(deviceDisplayName, factor);
                            option["factor"] = factor;
                            option["device"] = (string)device["device"];
                            options.Add(option);
                        }
                    }
                    else
                    {
                        // A phone device without a capabilities entry still gets a single
                        // phone-call option.
                        var option = new Dictionary<string, string>();
                        string deviceDisplayName = GetDisplayName(device);
                        option["display_name"] = deviceDisplayName;
                        option["optionDisplayString"] = _optionString(deviceDisplayName, "phone");
                        option["factor"] = "phone";
                        option["device"] = (string)device["device"];
                        options.Add(option);
                    }
                }
            }

            return options;
        }

    }
}
