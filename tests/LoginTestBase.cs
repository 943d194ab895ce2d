/*
 * Builds the surroundings each login test runs in, and the handles it checks afterwards. The
 * constructor points the service client and XDG_DATA_HOME at a fresh temporary folder and fills
 * the registry. Login and Main drive the program, and Out, Log and ConsoleLogin.AuthCalls expose
 * what it printed, logged and sent. ConsoleLogin.Redirected is static and is set back to true by
 * each constructor, so a test that wants the interactive menu sets it to false after base
 * construction.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using Valnovan;

namespace Valnovan.Tests
{
    /// <summary>
    /// LoginValnovan as Main makes it, with the terminal check and the auth calls open to the test.
    /// </summary>
    public class ConsoleLogin : LoginValnovan
    {
        /// <summary>
        /// Static, so one setting holds for every ConsoleLogin until the next test constructor sets
        /// it back to true.
        /// </summary>
        public static bool Redirected;
        public readonly List<Dictionary<string, string>> AuthCalls = new List<Dictionary<string, string>>();

        public ConsoleLogin(Dictionary<string, string> args) : base(args) { }

        protected override bool isConsoleInputRedirected()
        {
            return Redirected;
        }

        protected override Dictionary<string, object> _authCall(Dictionary<string, string> parameters)
        {
            // Copied before the base call, so the record keeps the parameters as sent even if the
            // dictionary changes afterwards.
            AuthCalls.Add(new Dictionary<string, string>(parameters));
            return base._authCall(parameters);
        }
    }

    /// <summary>
    /// Each test gets its own accounts file for the service stand-in, the policy's Host and IKey,
    /// and the SKey saved through ValnovanSecretProtection; all are removed afterwards.
    /// </summary>
    public abstract class LoginTestBase : IDisposable
    {
        /// <summary>
        /// These must match host, ikey and skey in Accounts, since the service client compares all
        /// three and answers 401 on any difference.
        /// </summary>
        protected const string Host = "api.test.local", IKey = "DITESTIKEY", SKey = "testsecret";
        protected const string TsgKeyPath = @"SOFTWARE\Valnovan Security\ValnovanTsg";
        /// <summary>
        /// The running account name replaces USER in Accounts, so the current user is the enrolled
        /// one with passcode 123456 and device P1.
        /// </summary>
        protected static readonly string User = WindowsIdentity.GetCurrent().Name;
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected readonly StringWriter Output = new StringWriter();
        protected ConsoleLogin Last;

        /// <summary>
        /// Single quotes keep the JSON readable inside a verbatim string and become double quotes
        /// when written. USER can use every factor, and pushdenied's only device answers deny. The
        /// verified user's pushes carry a verification code when the client supports it. bypass and
        /// locked get allow or deny outright, and any unlisted user is sent to enrol.
        /// </summary>
        const string Accounts = @"{'host':'api.test.local','ikey':'DITESTIKEY','skey':'testsecret','enroll_portal_url':'https://enroll.test.local',
'users':{'USER':{'passcodes':['123456'],'devices':[{'device':'P1','type':'phone','display_name':'Phone 1','capabilities':['auto','push','sms','phone','mobile_otp'],'answer':'allow'}]},
'pushdenied':{'passcodes':[],'devices':[{'device':'P2','type':'phone','display_name':'Phone 2','capabilities':['push'],'answer':'deny'}]},
'verified':{'verified_push':true,'passcodes':[],'devices':[{'device':'P3','type':'phone','display_name':'Phone 3','capabilities':['push'],'answer':'allow'}]},
'bypass':{'result':'allow','status_msg':'Bypass'},'locked':{'result':'deny','status_msg':'Locked out'}}}";

        protected LoginTestBase()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "accounts.json"), Accounts.Replace("USER", User).Replace('\'', '"'));
            // The variable is process-wide. A test that clears it affects only its own later
            // logins, because the next constructor sets it again.
            Environment.SetEnvironmentVariable("VALNOVAN_SERVICE_FILE", Path.Combine(Dir, "accounts.json"));
            // On Mono the local application data folder comes from XDG_DATA_HOME, so the log files
            // that Log reads land under Dir.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            SetPolicy("Host", Host);
            SetPolicy("IKey", IKey);
            // Saving through the protection puts SKey into protected storage without the test
            // writing the protected form itself.
            new ValnovanSecretProtection().SaveSecret(SKey);
            ConsoleLogin.Redirected = true;
            // Output collects everything the login prints. Tests that check only later text take
            // Out.Length first and compare from there.
            Console.SetOut(Output);
        }

        protected string Out
        {
            get { return Output.ToString(); }
        }

        protected static void SetPolicy(string name, object value)
        {
            // An int value becomes a DWORD and a string becomes REG_SZ, which is how tests put
            // both numbers and text into the policy.
            Registry.LocalMachine.CreateSubKey(ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH).SetValue(name, value);
        }

        protected static void SetUserSetting(string name, int value)
        {
            Registry.CurrentUser.CreateSubKey(ValnovanConstants.REGISTRY_CURRENT_USER_KEY_PATH).SetValue(name, value);
        }

        protected string Log(string context = "CommandLine")
        {
            // The log name follows the context argument, with CommandLine when none is given; a
            // powershell login logs to ValnovanWinpowershell.log.
            return File.ReadAllText(Path.Combine(Dir, "Valnovan", "ValnovanWin" + context + ".log"));
        }

        /// <summary>
        /// Authenticates the user with the typed input and the arguments given as name, value pairs.
        /// </summary>
        protected int Login(string user, string input, params string[] args)
        {
            Console.SetIn(new StringReader(input));
            var argDict = new Dictionary<string, string>();
            // Arguments come as name, value pairs, so an odd count throws IndexOutOfRangeException
            // when reading the last value.
            for (int i = 0; i < args.Length; i += 2)
            {
                argDict[args[i]] = args[i + 1];
            }
            // Last keeps the login so a test can read its AuthCalls after Authenticate returns;
            // each Login call replaces it.
            Last = new ConsoleLogin(argDict);
            return Last.Authenticate(user);
        }

        protected static int Main(params string[] args)
        {
            // Main is not public, so it is found with NonPublic | Static and invoked with the
            // string array wrapped as its single argument. An exception thrown inside arrives
            // wrapped in TargetInvocationException.
            return (int)typeof(LoginValnovan).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        public void Dispose()
        {
            // Output is about to be dropped, so a new auto-flushing writer on standard output is
            // put back.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // With false, a key that a test never created or already deleted is skipped instead of
            // throwing.
            Registry.LocalMachine.DeleteSubKeyTree(ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH, false);
            Registry.LocalMachine.DeleteSubKeyTree(ValnovanConstants.REGISTRY_LOCAL_MACHINE_KEY_PATH, false);
            Registry.CurrentUser.DeleteSubKeyTree(ValnovanConstants.REGISTRY_CURRENT_USER_KEY_PATH, false);
            Registry.LocalMachine.DeleteSubKeyTree(TsgKeyPath, false);
            // Recursive, so it removes the accounts file, the ssh test's script and marker, and
            // the logs.
            Directory.Delete(Dir, true);
        }
    }
}
