/*
 * Encrypts a secret through ValnovanUtil and writes it under a fixed key in the 64-bit registry
 * view. It returns an entropy string only when the signature check on the constructing assembly
 * passes. It also validates a given key against the Host and IKey values read from that same key.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Valnovan
{
    public class ValnovanTsgSecretProtection : IValnovanSecretProtection
    {
        private const string RegistryKey_ValnovanTsg = @"SOFTWARE\Valnovan Security\ValnovanTsg";
        private string _callingAssemblyPath;

        public ValnovanTsgSecretProtection()
        {
            // The constructing assembly's path is captured here, so GetEntropyString checks that
            // assembly rather than whichever code calls it later.
            _callingAssemblyPath = System.Reflection.Assembly.GetCallingAssembly()?.Location;
        }

        public void SaveSecret(string secret)
        {
            string encryptedSecret = ValnovanUtil.ProtectRegistryValue(secret, this);

            // A null or empty result throws before the write, so SKey is never overwritten with an
            // empty value.
            if (String.IsNullOrEmpty(encryptedSecret))
            {
                throw new Exception("Failed to encrypt the secret. encryptedSecret was null");
            }
            ValnovanUtil.WriteToRegistry(RegistryKey_ValnovanTsg, "SKey", encryptedSecret, RegistryView.Registry64);
        }

        /// <summary>
        /// Returns the entropy used to protect the secret.
        /// </summary>
        /// <returns>A string representing entropy</returns>
        public virtual string GetEntropyString()
        {
            // Only allow if the signatures matches
            if (!ValnovanUtil.CompareSignatures(_callingAssemblyPath))
            {
                throw new Exception("Signatures do not match");
            }
            return "ENTROPY_PLACEHOLDER";
        }

        public bool ValidateSecret(string sKey)
        {
            try
            {
                string hostname = ValnovanUtil.GetRegistryValue(RegistryKey_ValnovanTsg, "Host", RegistryView.Registry64); 
                string ikey = ValnovanUtil.GetRegistryValue(RegistryKey_ValnovanTsg, "IKey", RegistryView.Registry64);

                return ValnovanUtil.ValidateKeys(sKey, hostname, ikey);
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception getting registry value: {0}", e));
                // Any exception from the registry reads or the key check yields false instead of
                // propagating.
                return false;
            }
        }

    }
}
