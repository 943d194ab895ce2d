using Microsoft.Win32;
using System;

namespace Valnovan
{
    /// <summary>
    /// Does an installer's part for the integration's secret key:
    /// SaveSecretExample.exe Host IKey SKey [--tsg]
    /// </summary>
    public static class SaveSecretExample
    {
        public static int Main(string[] args)
        {
            bool gateway = args.Length > 3 && args[3] == "--tsg";
            // Host and IKey go where the protection's ValidateSecret reads them.
            string keyPath = gateway ? @"SOFTWARE\Valnovan Security\ValnovanTsg" : ValnovanConstants.REGISTRY_LOCAL_MACHINE_POLICY_KEY_PATH;
            ValnovanUtil.WriteToRegistry(keyPath, ValnovanConstants.ValueName_ApiHost, args[0], RegistryView.Registry64);
            ValnovanUtil.WriteToRegistry(keyPath, ValnovanConstants.ValueName_IKey, args[1], RegistryView.Registry64);

            IValnovanSecretProtection protection = gateway ? (IValnovanSecretProtection)new ValnovanTsgSecretProtection() : new ValnovanSecretProtection();
            if (!protection.ValidateSecret(args[2]))
            {
                Console.WriteLine("The service refused the keys; nothing was saved.");
                return 1;
            }
            protection.SaveSecret(args[2]);
            Console.WriteLine("The service accepted the keys; the secret key is saved.");
            return 0;
        }
    }
}
