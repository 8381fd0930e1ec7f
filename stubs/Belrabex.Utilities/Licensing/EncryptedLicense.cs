// Stand-in for the maker's utility library: a licence encrypted with the agent's own key.
namespace Belrabex.Utilities.Licensing
{
    /// <summary>
    /// Holds the licence text (see <see cref="License.ToString"/>) encrypted with
    /// <see cref="SecurityUtility.CreateSecurityUtilityObject()"/>, as Base64.
    /// </summary>
    public class EncryptedLicense
    {
        public EncryptedLicense(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }

        public License Decrypt()
        {
            return License.FromString(SecurityUtility.CreateSecurityUtilityObject().DecryptString(Data));
        }
    }
}
