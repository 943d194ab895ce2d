using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ValnovanUtil;

namespace Valnovan
{
    public static class ValnovanUtil
    {
        /// <summary>
        /// The protection's entropy is asked for on every protect and unprotect, so its signature
        /// check runs each time.
        /// </summary>
        public static string ProtectRegistryValue(string value, IValnovanSecretProtection protection)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(protection.GetEntropyString());
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.LocalMachine));
        }

        public static string UnProtectRegistryValue(string protectedValue, IValnovanSecretProtection protection)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(protection.GetEntropyString());
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), entropy, DataProtectionScope.LocalMachine));
        }

        public static void WriteToRegistry(string keyPath, string valueName, string value, RegistryView view)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey keyHandle = baseKey.CreateSubKey(keyPath))
            {
                keyHandle.SetValue(valueName, value);
            }
        }

        public static string GetRegistryValue(string keyPath, string valueName, RegistryView view)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey keyHandle = baseKey.OpenSubKey(keyPath))
            {
                return keyHandle.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// True only when the assembly at the path carries the same strong-name public key as this
        /// assembly; a null path, an unsigned assembly or another key gives false.
        /// </summary>
        public static bool CompareSignatures(string callingAssemblyPath)
        {
            if (string.IsNullOrEmpty(callingAssemblyPath))
                return false;

            byte[] callerKey = AssemblyName.GetAssemblyName(callingAssemblyPath).GetPublicKey();
            byte[] ownKey = typeof(ValnovanUtil).Assembly.GetName().GetPublicKey();
            return callerKey != null && callerKey.Length > 0 && callerKey.SequenceEqual(ownKey);
        }

        public static string ObfuscateEntropy(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// The keys are valid when the service answers the check call signed with them.
        /// </summary>
        public static bool ValidateKeys(string sKey, string host, string ikey)
        {
            try
            {
                string userAgent = ValnovanApi.FormatUserAgent(typeof(ValnovanUtil).Assembly.GetName().Name, new Dictionary<string, string>());
                new ValnovanApi(ikey, sKey, host, userAgent, true).JSONApiCall<Dictionary<string, object>>("GET", "/auth/v2/check", new Dictionary<string, string>(), 0, DateTime.UtcNow);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Where the directory has no userPrincipalName for the account, or can't be asked, the
        /// name is returned as it came.
        /// </summary>
        public static string GetUpnUsername(string username, IValnovanLogger logger)
        {
            string accountName = username.Substring(username.IndexOf('\\') + 1);
            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher(string.Format("(&(objectCategory=User)(sAMAccountName={0}))", accountName)))
                {
                    searcher.PropertiesToLoad.Add("userPrincipalName");
                    SearchResult result = searcher.FindOne();
                    if (result != null && result.Properties["userPrincipalName"].Count > 0)
                        return (string)result.Properties["userPrincipalName"][0];
                }
                logger.WriteLine("No userPrincipalName found for " + username, LogLevel.WARNING);
            }
            catch (Exception error)
            {
                logger.WriteLine(string.Format("Failed to look up the userPrincipalName of {0}: {1}", username, error.Message), LogLevel.ERROR);
            }
            return username;
        }
    }
}
