/*
 * Checks that SaveSecretExample stores a secret only after the service accepts it, under both the
 * policy key and the gateway key. Also checks that both protection classes refuse a caller not
 * signed with this assembly's key.
 */
using Microsoft.Win32;
using System;
using Valnovan;
using Xunit;

namespace Valnovan.Tests
{
    public class SecretProtectionTests : LoginTestBase
    {
        [Fact]
        public void ExampleSavesOnlyAnAcceptedSecretAndTheLoginUsesIt()
        {
            // Removed first, so the test can show that a refused key leaves nothing behind.
            Registry.LocalMachine.DeleteSubKeyTree(ValnovanConstants.REGISTRY_LOCAL_MACHINE_KEY_PATH);

            Assert.Equal(1, SaveSecretExample.Main(new[] { Host, IKey, "wrong" }));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ValnovanConstants.REGISTRY_LOCAL_MACHINE_KEY_PATH));

            Assert.Equal(0, SaveSecretExample.Main(new[] { Host, IKey, SKey }));
            // The stored value is protected data, so it must not contain the plain secret.
            Assert.DoesNotContain(SKey, (string)Registry.LocalMachine.OpenSubKey(ValnovanConstants.REGISTRY_LOCAL_MACHINE_KEY_PATH).GetValue("SKey"));
            Assert.Equal(0, Login(User, ""));
        }

        [Fact]
        public void ExampleSavesTheGatewaySecretUnderItsOwnKey()
        {
            Assert.Equal(1, SaveSecretExample.Main(new[] { Host, IKey, "wrong", "--tsg" }));
            Assert.Null(Registry.LocalMachine.OpenSubKey(TsgKeyPath).GetValue("SKey"));

            Assert.Equal(0, SaveSecretExample.Main(new[] { Host, IKey, SKey, "--tsg" }));
            string stored = (string)Registry.LocalMachine.OpenSubKey(TsgKeyPath).GetValue("SKey");
            // Unprotecting with the gateway protection's entropy gives back the plain secret.
            Assert.Equal(SKey, ValnovanUtil.UnProtectRegistryValue(stored, new ValnovanTsgSecretProtection()));
        }

        [Fact]
        public void CallerSignedWithAnotherKeyIsRefused()
        {
            // mscorlib is strong-named, but with a different key, so it gives false.
            Assert.False(ValnovanUtil.CompareSignatures(typeof(object).Assembly.Location));
            Assert.False(ValnovanUtil.CompareSignatures(null));

            // Made through reflection, the protection's caller is mscorlib.
            foreach (Type type in new[] { typeof(ValnovanSecretProtection), typeof(ValnovanTsgSecretProtection) })
            {
                var protection = (IValnovanSecretProtection)Activator.CreateInstance(type);
                // Both protection classes are expected to throw with the same message.
                Assert.Equal("Signatures do not match", Assert.Throws<Exception>(() => protection.SaveSecret(SKey)).Message);
            }
        }
    }
}
