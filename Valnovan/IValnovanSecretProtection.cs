/*
 * Declares saving and validating a secret key, and supplying the entropy string used to protect
 * it.
 */
namespace Valnovan
{
    public interface IValnovanSecretProtection
    {
        void SaveSecret(string secret);

        string GetEntropyString();

        bool ValidateSecret(string sKey);
    }
}
