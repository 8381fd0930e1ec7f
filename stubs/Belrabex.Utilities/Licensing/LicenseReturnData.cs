// Stand-in for the maker's utility library: result of a licence registration, published on the blackboard.
namespace Belrabex.Utilities.Licensing
{
    public class LicenseReturnData
    {
        public LicenseTypes LicenseType { get; set; }

        public RegisterLicenseReturnCode ReturnCode { get; set; }
    }
}
