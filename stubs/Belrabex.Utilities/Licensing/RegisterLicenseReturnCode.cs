// Stand-in for the maker's utility library: outcomes of a licence registration.
namespace Belrabex.Utilities.Licensing
{
    public enum RegisterLicenseReturnCode
    {
        SUCCESS,
        HAS_LA,
        AUTO_RENEWAL,
        DOWNGRADE,
        OK,
        INVALID_KEY,
        WEB_ERROR,
        SERVER_UNAVAILABLE,
        ERROR
    }
}
