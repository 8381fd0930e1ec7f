/*
 * Contract to fetch a License and to read or set a Strict flag.
 */
namespace Agent.Core.Licensing
{
    using Belrabex.Utilities.Licensing;

    public interface ILicenseWorker
    {
        License GetLicense();

        bool Strict { get; set; }
    }
}
