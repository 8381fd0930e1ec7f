// Stand-in for the maker's utility library: licence levels.
namespace Belrabex.Utilities.Licensing
{
    public enum LicenseTypes
    {
        Bronze,
        Silver,
        Gold,
        Platinum
    }
}
