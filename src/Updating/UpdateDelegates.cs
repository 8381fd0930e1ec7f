/*
 * Declares nine void callback types: five take a single bool flag, one takes a Policy object, and
 * three take no arguments.
 */
namespace Agent.Core.Updating
{
    public delegate void OnBloomFilterUpdated(bool notifyUser);

    public delegate void OnPolicyUpdated(Belrabex.Utilities.Policy.Policy policy);

    public delegate void OnUpdateAvailable();

    public delegate void OnUpdateCheckCompleted();

    public delegate void OnUpdateDownloadError(bool value);

    public delegate void OnUpdateDownloaded(bool value);

    public delegate void OnUpdateException(bool notifyUser);

    public delegate void OnUpdateStarted();

    public delegate void OnXMLCatalogUpdated(bool notifyUser);
}
