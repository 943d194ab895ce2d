/*
 * Drives LoginValnovan end to end against the accounts file from LoginTestBase. Each test checks
 * the exit code, the console text, the log and the recorded auth parameters. Policies and user
 * settings are written before each login. Tests that want the menu or a chosen option set AutoPush
 * to 0, and set ConsoleLogin.Redirected to false where the menu must read typed lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Valnovan.Tests
{
    public class LoginValnovanTests : LoginTestBase
    {
        [Fact]
        public void InteractiveLoginListsTheFactorsAndAsksAgainAfterBadInput()
        {
            // With AutoPush off and input not redirected, the login is expected to show the menu
            // instead of pushing.
            SetPolicy("AutoPush", 0);
            ConsoleLogin.Redirected = false;

            // Lines are read one by one. 9 is no listed option, and 12 is refused as a passcode
            // without an auth call, since the first recorded call carries 123456, USER's passcode
            // in Accounts.
            Assert.Equal(0, Login(User, "9\n12\n123456\n", "context", "powershell"));
            Assert.Contains("Enter a passcode or select one of the following options:", Out);
            Assert.Contains("1. Send push to Phone 1", Out);
            Assert.Contains("2. Use Phone 1 to authenticate using sms", Out);
            Assert.Contains("3. Phone call to Phone 1", Out);
            // USER's device lists five capabilities, but the menu is expected to offer only push,
            // sms and phone, so there is no fourth entry.
            Assert.DoesNotContain("4. ", Out);
            Assert.Contains("Invalid option.  Try again", Out);
            Assert.Contains("Invalid passcode.  Try again", Out);
            Assert.Equal("123456", Last.AuthCalls[0]["passcode"]);
            Assert.Contains("Authentication Request Accepted", Out);
        }

        [Fact]
        public void AutoPushSendsAPushToTheAutoDeviceWithoutAMenu()
        {
            // The stub picks the first device with the push capability for auto, which is P1 here.
            Assert.Equal(0, Login(User, ""));
            Assert.Contains("Pushed a login request to device phone ...", Out);
            Assert.DoesNotContain("Enter a passcode", Out);
            Assert.Equal("auto", Last.AuthCalls[0]["device"]);
        }

        [Fact]
        public void OptionFromTheClientOrRedirectedInputIsUsedWithoutAsking()
        {
            SetPolicy("AutoPush", 0);
            ConsoleLogin.Redirected = false;
            // valnovan_auth_option carries the choice from the client, so no typed input is
            // needed.
            Assert.Equal(0, Login(User, "", "valnovan_auth_option", "2"));
            Assert.Contains(" 2 (Passed by client)", Out);
            // sms is no option without a terminal, so 2 is the phone call.
            Assert.Equal("phone", Last.AuthCalls[0]["factor"]);

            // With redirected input and AutoPush off, the login is still expected to push rather
            // than show a menu.
            ConsoleLogin.Redirected = true;
            Assert.Equal(0, Login(User, ""));
            Assert.Contains("Input is redirected.  Using non-interactive authentication.", Out);
            Assert.Equal("push", Last.AuthCalls[0]["factor"]);
        }

        [Fact]
        public void OptionFromTheClientIsReadOnce()
        {
            SetPolicy("AutoPush", 0);
            // An option that is not a menu number is taken as a passcode; 123456 passes without a
            // menu.
            Assert.Equal(0, Login(User, "", "valnovan_auth_option", "123456"));
            Assert.DoesNotContain("Enter a passcode", Out);

            // The refused option 9 is expected to end the login with no auth call, even though a 1
            // is typed.
            Assert.Equal(1, Login(User, "1\n", "valnovan_auth_option", "9"));
            Assert.Contains("Invalid option.  Try again", Out);
            Assert.Empty(Last.AuthCalls);

            // An empty option is no passcode, so the menu is shown; with nothing to read the attempt fails.
            int before = Out.Length;
            // A one-device list in the shape of the preauth answer, offering only push.
            var phone = new Dictionary<string, object> { { "device", "P1" }, { "type", "phone" }, { "capabilities", new List<object> { "push" } } };
            Assert.ThrowsAny<Exception>(() => new ReadOnlyCommandWindow("").GetAuthParameters(new List<object> { phone }, false));
            // Out.Substring(before) limits the check to text printed by this call, so earlier
            // output can't satisfy it.
            Assert.Contains("Enter a passcode or select one of the following options:", Out.Substring(before));
        }

        [Fact]
        public void SftpAndSshPowershellLoginsAreSilentSingleAttemptsWithoutVerifiedPush()
        {
            SetPolicy("AutoPush", 0);
            // pushdenied's only device answers deny. A single auth call shows that an sftp login
            // makes one attempt.
            Assert.Equal(1, Login("pushdenied", "", "context", "sftp"));
            Assert.Single(Last.AuthCalls);

            Assert.Equal(0, Login("verified", "", "context", "sftp"));
            // No verification_code goes with the sftp auth, unlike the interactive push in
            // VerifiedPushShowsTheCodeAndSendsItWithTheAuth.
            Assert.False(Last.AuthCalls[0].ContainsKey("verification_code"));

            // Only phone, push and auto are factors here, so option 2 is the phone call, not sms.
            Assert.Equal(0, Login(User, "", "context", "ssh_powershell", "valnovan_auth_option", "2"));
            Assert.Equal("phone", Last.AuthCalls[0]["factor"]);
            // Out is still empty after all three logins, so neither sftp nor ssh_powershell
            // printed anything.
            Assert.Equal("", Out);
        }

        [Fact]
        public void SshLoginStartsTheShellOnlyAfterAnAllowedLogin()
        {
            string marker = Path.Combine(Dir, "shell-started");
            // A script named cmd appends a line to the marker file each time it starts, so the
            // test can count shell starts.
            File.WriteAllText(Path.Combine(Dir, "cmd"), "#!/bin/sh\necho started >> " + marker + "\n");
            // The script needs the execute bit to be started through PATH.
            Process.Start("chmod", "+x " + Path.Combine(Dir, "cmd")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Entries are colon-separated as on Unix, and Dir comes first, so this cmd is found
            // before any other.
            Environment.SetEnvironmentVariable("PATH", Dir + ":" + path);
            try
            {
                // A host not in Accounts makes the service answer 401, so this login must fail and
                // must not start the shell.
                SetPolicy("Host", "refused.test.local");
                Assert.Equal(1, Main("--context", "ssh"));
                SetPolicy("Host", Host);
                Assert.Equal(0, Main("--context", "ssh"));
                // The shell may start after Main returns, so the test polls up to 50 times at 100
                // ms for the marker.
                for (int i = 0; i < 50 && !File.Exists(marker); i++)
                    Thread.Sleep(100);
                // The extra half second gives an unwanted second start time to show up before the
                // single line is checked.
                Thread.Sleep(500);
                Assert.Single(File.ReadAllLines(marker));
            }
            finally
            {
                // PATH is process-wide, so it is restored even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>
        /// Each user's preauth answer ends the login without an auth call. bypass is allowed,
        /// locked is denied with its status message, and an unknown user is sent to the enrollment
        /// portal.
        /// </summary>
        [Theory]
        [InlineData("bypass", 0, "Authentication Request Accepted")]
        [InlineData("locked", 1, "Unexpected Authentication Issue:  Locked out")]
        [InlineData("nobody", 1, "Please enroll at https://enroll.test.local")]
        public void PreauthAnswerDecidesTheLogin(string user, int expected, string message)
        {
            Assert.Equal(expected, Login(user, ""));
            Assert.Contains(message, Out);
            Assert.Empty(Last.AuthCalls);
        }

        [Fact]
        public void VerifiedPushShowsTheCodeAndSendsItWithTheAuth()
        {
            Assert.Equal(0, Login("verified", ""));
            // The code is taken from the auth call the login made, so the test needs no knowledge
            // of the random value the service issued.
            string code = Last.AuthCalls[0]["verification_code"];
            Assert.Contains("Pushed a login request to device phone.  Verification code: " + code, Out);
        }

        [Theory]
        [InlineData(1, 0)]
        [InlineData(0, 1)]
        public void UnreachableServiceFailsOpenOnlyWhenConfigured(int failOpen, int expected)
        {
            SetPolicy("FailOpen", failOpen);
            // With no accounts file to read, every service call fails as an unreachable service
            // would.
            Environment.SetEnvironmentVariable("VALNOVAN_SERVICE_FILE", null);

            Assert.Equal(expected, Login(User, ""));
            Assert.Contains("Valnovan precheck failed: ", Out);
            // Both cases print the precheck failure, but only FailOpen 1 adds the allowing message
            // and exits 0.
            Assert.Equal(failOpen == 1, Out.Contains("Allowing access due to FailOpen configuration"));
        }

        [Fact]
        public void PolicyAddsTheHostnameAndLogsForTheContext()
        {
            Assert.Equal(0, Login(User, "", "context", "powershell"));
            // With no ShowHostnameInPushPrompt policy set, pushinfo carries Host= and the machine
            // name.
            Assert.Equal("Host=" + Dns.GetHostName(), Last.AuthCalls[0]["pushinfo"]);
            Assert.Contains("Auth succeeded for " + User, Log("powershell"));

            SetPolicy("ShowHostnameInPushPrompt", 0);
            SetPolicy("UseUpnUsername", 1);
            Assert.Equal(0, Login(User, ""));
            Assert.False(Last.AuthCalls[0].ContainsKey("pushinfo"));
            // GetUpnUsername logs either "No userPrincipalName found" or a lookup failure, and
            // both contain this word. The name then stays unchanged, as the next line checks.
            Assert.Contains("userPrincipalName", Log());
            Assert.Equal(User, Last.AuthCalls[0]["username"]);
        }

        [Fact]
        public void DeniedLoginIsRetriedUpToPromptsCappedAtThree()
        {
            SetPolicy("AutoPush", 0);
            // 5 is above the maximum, so the login is expected to log this and cap the value to 3.
            SetPolicy("Prompts", 5);
            ConsoleLogin.Redirected = false;

            // Five 1s are typed, but only three attempts happen: the first try and two retries.
            Assert.Equal(1, Login("pushdenied", "1\n1\n1\n1\n1\n"));
            Assert.Equal(3, Last.AuthCalls.Count);
            Assert.Equal(2, Regex.Matches(Out, "Retrying authentication").Count);
            Assert.Contains("Value for Prompts exceeded maximum.  Setting to 3", Log());
        }

        [Fact]
        public void UserSettingsOverrideOnlyAutoPushPromptsAndLogLevel()
        {
            SetPolicy("AutoPush", 1);
            // The user AutoPush of 0 overrides the policy AutoPush of 1, so the menu appears.
            SetUserSetting("AutoPush", 0);
            // The user Prompts of 1 allows a single attempt, so the second typed 1 is never used.
            SetUserSetting("Prompts", 1);
            // 9 is above DEBUG (6), so it is capped to 6, and debug lines then reach the log.
            SetUserSetting("LogLevel", 9);
            SetUserSetting("FailOpen", 1);
            ConsoleLogin.Redirected = false;

            Assert.Equal(1, Login("pushdenied", "1\n1\n"));
            Assert.Contains("Enter a passcode or select one of the following options:", Out);
            Assert.Single(Last.AuthCalls);
            Assert.Contains("Value for LogLevel exceeded maximum.  Setting to 6", Log());
            Assert.Contains("[DEBUG] Conducting preauth check for user pushdenied", Log());

            Environment.SetEnvironmentVariable("VALNOVAN_SERVICE_FILE", null);
            // The user FailOpen of 1 is not honoured: with the service unreachable, the login
            // still fails.
            Assert.Equal(1, Login(User, ""));
        }

        [Fact]
        public void UnknownContextIsRefused()
        {
            // Main is expected to return -1 and print the error for a context it does not support.
            Assert.Equal(-1, Main("--context", "telnet"));
            Assert.Contains("An unexpected error occurred: The context telnet is not supported.  Exiting.", Out);
        }
    }
}
