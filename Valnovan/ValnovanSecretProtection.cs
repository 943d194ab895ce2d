/*
 * Encrypts a secret key through a utility helper and writes it to the 64-bit registry view, and
 * checks a candidate key against the host and integration key from the policy path. Entropy is
 * released only when the signature check passes on the assembly path recorded at construction,
 * otherwise an exception is thrown.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace Valnovan
{
    public class ValnovanSecretProtection : IValnovanSecretProtection
    {
        private string _callingAssemblyPath;

        public ValnovanSecretProtection()
        {
            // Records the assembly that invoked the constructor; Location can be empty for
            // assemblies loaded from memory.
            _callingAssemblyPath = Assembly.GetCallingAssembly()?.Location;
        }

        public void SaveSecret(string secret)
        {
            string encryptedSecretString = ValnovanUtil.ProtectRegistryValue(secret, this);

            // Null or empty encrypted output counts as failure, so nothing is written.
            if (string.IsNullOrEmpty(encryptedSecretString))
                throw new Exception("Failed to encrypt the secret. encryptedSecret was null");

            ValnovanUtil.WriteToRegistry(ValnovanConstants.REGISTRY_LOCAL_MACHINE_KEY_PATH, ValnovanConstants.ValueName_SKey, encryptedSecretString, RegistryView.Registry64);
        }

        public virtual string GetEntropyString()
        {
            if (ValnovanUtil.CompareSignatures(_callingAssemblyPath))
                return ValnovanUtil.ObfuscateEntropy("A5DB44AE52C040F7BBA967DC8C220E52");

            throw new Exception("Signatures do not match");
        }

        public bool ValidateSecret(string sKey)
        {
            try
            {
                string apiHost = ValnovanUtil.GetRegistryValue(ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH, "Host", RegistryView.Registry64);
                string ikey = ValnovanUtil.GetRegistryValue(ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH, ValnovanConstants.ValueName_IKey, RegistryView.Registry64);
                return ValnovanUtil.ValidateKeys(sKey, apiHost, ikey);
            }
            catch
            {
                // Any exception, such as missing registry values, yields false instead of
                // propagating.
                return false;
            }
        }
    }
}
