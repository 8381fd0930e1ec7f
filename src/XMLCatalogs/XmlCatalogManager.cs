/*
 * Downloads four signed catalogs (banker catalog, patch catalog, bloom filter and policy) from a
 * URL built from license data, keeps the raw bytes in the common data directory, and turns them
 * into objects cached on a process-wide singleton. Each public Get method calls GetGenericCatalog
 * up to MaxRetry times. That method holds a per-catalog lock, runs a conditional HTTP GET through
 * DownloadEncryptedCatalogFromSource using the stored ETag and checksum, then verifies and decodes
 * the local file through GetDecryptedCatalog and DecryptAndOrVerify. The resulting State reports
 * the download outcome unless verification overwrites it, and the stored ETag and checksum are
 * saved only when it ends as Different. Cached properties load lazily on first read, and the patch
 * catalog also rebuilds the global patch list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using Agent.Core.Configuration;
using Agent.Core.Licensing;
using Agent.Core.Logging;
using Agent.Core.Softwares;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Licensing;
using Belrabex.Utilities.Logging.StatsLog;
using Belrabex.Utilities.Policy;
using log4net;

namespace Agent.Core.XMLCatalogs
{
    using Policy = Belrabex.Utilities.Policy.Policy;

    public class XmlCatalogManager
    {
        /// <summary>
        /// Each Get method makes at most this many attempts and stops as soon as one returns a
        /// non-null catalog.
        /// </summary>
        protected const int MaxRetry = 3;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Class Level Variables
        /// <summary>
        /// Identical means a 304, or a failed request while a matching local file exists. Different
        /// means new bytes were written to disk. InvalidSignature and UnexpectedError come from
        /// verification or from other failures.
        /// </summary>
        public enum State { Unknown, InvalidSignature, Identical, Different, UnexpectedError };

        #endregion

        #region Member variables
        /// <summary>
        /// Holds one lock per catalog type, so different catalogs can download at the same time
        /// while two threads cannot write the same file. A CatalogTypes value missing from this map
        /// makes the indexer in GetGenericCatalog throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<CatalogTypes, object> XmlCatalogDictionaryLockObject = new Dictionary<CatalogTypes, object>
        {
            { CatalogTypes.Banker, new object() },
            { CatalogTypes.BloomFilter, new object() },
            { CatalogTypes.Patches, new object() },
            { CatalogTypes.Policy, new object() }
        };
        /// <summary>
        /// Set once by Instance under Writelock, using double-checked locking.
        /// </summary>
        protected static XmlCatalogManager _instance;
        private XMLCatalog _cachedBankerCatalog;
        /// <summary>
        /// Each state field holds the outcome of the most recent attempt for its catalog, not the
        /// best one so far.
        /// </summary>
        private State _bankerCatalogState = State.Unknown;
        private XMLCatalog _cachedPatchCatalog;
        private State _patchCatalogState = State.Unknown;
        private StringBloomFilter _cachedBloomFilter;
        private State _bloomFilterState = State.Unknown;
        private Policy _cachedPolicy;
        private State _policyState = State.Unknown;
        /// <summary>
        ///     XML Catalog md5 checksum string
        /// </summary>
        private string _bankerXmlMd5;
        /// <summary>
        ///     PatcherXML Catalog md5 checksum string
        /// </summary>
        private string _patcherXmlMd5;
        /// <summary>
        /// Bloom Filter md5 checksum string
        /// </summary>
        private string _BloomFilterMd5;
        /// <summary>
        /// Policy md5 checksum string
        /// </summary>
        private string _PolicyMd5;
        /// <summary>
        /// Guards only the creation of the singleton in Instance. Catalog downloads use the
        /// per-type locks instead.
        /// </summary>
        private static readonly object Writelock = new object();
        /// <summary>
        /// Built once in the constructor and appended to every catalog URL. A later change to the
        /// agent id or OS data is not reflected here.
        /// </summary>
        protected string Querystring;
        #endregion

        #region Member Objects
        private readonly ConfigWorker _configWorker;
        private readonly ILicenseWorker _licenseWorker;
        private LogWorker _logWorker;
        #endregion

        #region Constructors
        /// <summary>
        /// Seeds the four checksum fields by passing each CommonAlvelioData value to
        /// SecurityUtility.CalculateChecksum. DownloadEncryptedCatalogFromSource replaces them
        /// whenever it writes a new file. Any worker passed as null falls back to that worker's
        /// singleton.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected XmlCatalogManager(
            ConfigWorker configWorker = null,
            ILicenseWorker licenseWorker = null,
            LogWorker logWorker = null)
        {
            _bankerXmlMd5 = SecurityUtility.CalculateChecksum(CommonAlvelioData.CommonDataBankersXml);
            _patcherXmlMd5 = SecurityUtility.CalculateChecksum(CommonAlvelioData.CommonDataPatchesXml);
            _BloomFilterMd5 = SecurityUtility.CalculateChecksum(CommonAlvelioData.BloomFilterPath);
            _PolicyMd5 = SecurityUtility.CalculateChecksum(CommonAlvelioData.PolicyPath);
            _configWorker = configWorker ?? ConfigWorker.Instance;
            _licenseWorker = licenseWorker ?? LicenseWorker.Instance;
            _logWorker = logWorker ?? LogWorker.Instance();


            string alvelioID = _configWorker.AgentId;
            var os = new OSInfo();
            // Each value goes through HttpUtility.UrlEncode, so an OS version string such as
            // "Microsoft Windows NT 6.1" is sent with its spaces encoded as '+'.
            Querystring =
                "?aguid=" + HttpUtility.UrlEncode(alvelioID) +
                "&aversion=" + HttpUtility.UrlEncode(AgentInfo.FileVersion) +
                "&os=" + HttpUtility.UrlEncode(Environment.OSVersion.ToString()) +
                "&arch=" + HttpUtility.UrlEncode(os.Arch) +
                "&sp=" + HttpUtility.UrlEncode(os.ServicePack) +
                "&ver=" + HttpUtility.UrlEncode(os.Version);

        }
        #endregion

        #region Internal Object Members
        /// <summary>
        /// Builds a new SecurityUtility from the license's XmlKey on every read, so a changed
        /// license key takes effect on the next decrypt. Only non-bloom catalogs use it.
        /// </summary>
        protected SecurityUtility Crypter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return SecurityUtility.CreateSecurityUtilityObject(_licenseWorker.GetLicense().XmlKey);
            }
        }

        /// <summary>
        /// Joins CdnUrl and CorpId with no separator, so "A/" and "42" give "A/42". string.Join
        /// treats a null element as empty.
        /// </summary>
        protected string CdnBaseUri
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return string.Join(string.Empty, _licenseWorker.GetLicense().CdnUrl, _licenseWorker.GetLicense().CorpId);
            }
        }
        #endregion

        #region XML Catalog Settings
        /// <summary>
        /// Banker catalog URL
        /// </summary>
        protected internal string BankerCatalogUrl
        {
            // Produces the base, a slash, the banker file name, then the shared query string.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return CdnBaseUri + "/" + CommonAlvelioData.CommonDataBankersXml + Querystring;
            }
        }

        public State BankerCatalogState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _bankerCatalogState; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _bankerCatalogState = value; }
        }

        /// <summary>
        ///     XML Catalog MD5 checksum string
        /// </summary>
        public string BankerXMLMD5
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _bankerXmlMd5; }
        }

        public string PatcherXMLMD5
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _patcherXmlMd5; }
        }

        /// <summary>
        ///     The cached XML Catalog.
        /// </summary>
        public XMLCatalog CachedBankerCatalog
        {
            // Fetches over the network on the first read. If GetBankerCatalog returns null, every
            // later read tries again. There is no lock here, so two threads reading at once may
            // both fetch.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_cachedBankerCatalog == null)
                    _cachedBankerCatalog = GetBankerCatalog();

                return _cachedBankerCatalog;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _cachedBankerCatalog = value; }
        }

        /// <summary>
        /// Patch Catalog URL
        /// </summary>
        protected internal string PatchCatalogUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                return CdnBaseUri + "/" + CommonAlvelioData.CommonDataPatchesXml + Querystring;
            }
        }

        public State PatchCatalogState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _patchCatalogState; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _patchCatalogState = value; }
        }

        public XMLCatalog CachedPatchCatalog
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_cachedPatchCatalog == null)
                    _cachedPatchCatalog = GetPatchCatalog();

                return _cachedPatchCatalog;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _cachedPatchCatalog = value; }
        }

        protected internal string BloomFilterUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                return CdnBaseUri + "/" + CommonAlvelioData.BloomFilterName + Querystring;
            }
        }

        public State BloomFilterState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _bloomFilterState; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _bloomFilterState = value; }
        }

        public StringBloomFilter CachedBloomFilter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_cachedBloomFilter == null)
                    _cachedBloomFilter = GetBloomFilter();

                return _cachedBloomFilter;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _cachedBloomFilter = value; }
        }

        protected internal string PolicyUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                return CdnBaseUri + "/" + CommonAlvelioData.PolicyFileName + Querystring;
            }
        }

        public State PolicyState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _policyState; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _policyState = value; }
        }

        public Policy CachedPolicy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_cachedPolicy == null)
                    _cachedPolicy = GetPolicy();

                return _cachedPolicy;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _cachedPolicy = value; }
        }
        #endregion

        public static XmlCatalogManager Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_instance == null)
                {
                    lock (Writelock)
                    {
                        if (_instance == null)
                            _instance = new XmlCatalogManager();
                    }
                }
                return _instance;
            }
        }

        # region Public Methods

        /// <summary>
        /// Returns null after all attempts fail. BankerCatalogState then holds the state of the
        /// last attempt.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public XMLCatalog GetBankerCatalog()
        {
            XMLCatalog retCatalog = null;

            // The null check runs before the post-increment test. With MaxRetry 3, attempts happen
            // at iRetries 0, 1 and 2, and the test 3 < 3 ends the loop. GetGenericCatalog rethrows
            // exceptions, so a throwing attempt ends the loop without further retries.
            for (int iRetries = 0; retCatalog == null && iRetries++ < MaxRetry; )
            {
                State xmlCatalogFileState = State.Unknown;

                // The "as" cast yields null if the decoded object is some other type, which counts
                // as a failed attempt.
                retCatalog =
                    GetGenericCatalog(
                        new ConfigXmlCatalog(CatalogTypes.Banker), 
                        BankerCatalogUrl,
                        "bankers.xml.enc",
                        out xmlCatalogFileState) as XMLCatalog;

                BankerCatalogState = xmlCatalogFileState;

                // Stored through the property setter, so a successful fetch also refreshes the
                // lazy cache.
                if (retCatalog != null)
                    CachedBankerCatalog = retCatalog;
            }

            return retCatalog;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public XMLCatalog GetPatchCatalog()
        {
            XMLCatalog retCatalog = null;

            for (int iRetries = 0; retCatalog == null && iRetries++ < MaxRetry; )
            {
                State xmlCatalogFileState = State.Unknown;

                retCatalog =
                        GetGenericCatalog(
                        new ConfigXmlCatalog(CatalogTypes.Patches), 
                        PatchCatalogUrl,
                        "patches.xml.enc", 
                        out xmlCatalogFileState) as XMLCatalog;

                PatchCatalogState = xmlCatalogFileState;

                if (retCatalog != null)
                    CachedPatchCatalog = retCatalog;

                // Runs on every attempt, including failed ones. With a null catalog it only takes
                // the patches lock and reads the count.
                UpdateGlobalAvailableSoftwarePatchesList(retCatalog, xmlCatalogFileState);
            }

            return retCatalog;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StringBloomFilter GetBloomFilter()
        {
            // Returns null without any network call when the license lacks the BloomFilter
            // feature. CachedBloomFilter will then call this again on every read.
            if (_licenseWorker.GetLicense().IsFeatureAvailable(Features.BloomFilter) == false)
                return null;

            StringBloomFilter retCatalog = null;

            for (int iRetries = 0; retCatalog == null && iRetries++ < MaxRetry; )
            {
                State xmlCatalogFileState = State.Unknown;

                retCatalog =
                        GetGenericCatalog(
                        new ConfigXmlCatalog(CatalogTypes.BloomFilter), 
                        BloomFilterUrl,
                        CommonAlvelioData.BloomFilterName, 
                        out xmlCatalogFileState) as StringBloomFilter;

                BloomFilterState = xmlCatalogFileState;

                if (retCatalog != null)
                    CachedBloomFilter = retCatalog;
            }

            return retCatalog;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Policy GetPolicy()
        {
            Policy retCatalog = null;

            for (int iRetries = 0; retCatalog == null && iRetries++ < MaxRetry; )
            {
                State xmlCatalogFileState = State.Unknown;

                retCatalog =
                        GetGenericCatalog(
                        new ConfigXmlCatalog(CatalogTypes.Policy),
                        PolicyUrl,
                        CommonAlvelioData.PolicyFileName,
                        out xmlCatalogFileState) as Policy;

                PolicyState = xmlCatalogFileState;
            }

            // The cache is set once after the loop rather than on each attempt. The result is the
            // same, because the loop exits on the first non-null policy.
            if (retCatalog != null)
                CachedPolicy = retCatalog;

            return retCatalog;
        }

        /// <summary>
        /// Returns the decoded catalog, or null when decoding fails. The out state tells the caller
        /// which case occurred. Exceptions from the download or from reading the file are logged
        /// and rethrown while the lock is released.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal object GetGenericCatalog(ConfigXmlCatalog configXmlCatalog, string catalogUrl, string catalogFileName, out State catalogState)
        {
            object retCatalog = null;
            catalogState = State.Unknown;

            //temporary variables.
            string tempEtag;
            string tempCheckSum;
            string destinationFileFullName;

            lock (XmlCatalogDictionaryLockObject[configXmlCatalog.CatalogType])
            {
                // The stored ETag and checksum are copied into locals and written back only when
                // the download returns Different and the file verifies. A 304 or a failed request
                // leaves the saved values untouched.
                tempEtag = configXmlCatalog.ETag;
                tempCheckSum = configXmlCatalog.CheckSum;

                // The ETag and checksum are saved only after the file is verified, so a download
                // that fails its signature check is fetched in full again next time.
                try
                {
                    // download the encrypted catalog.
                    catalogState = DownloadEncryptedCatalogFromSource(catalogUrl, ref tempEtag, catalogFileName,
                                                                      ref tempCheckSum);

                    // check to see if the file exists.
                    destinationFileFullName = Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, catalogFileName);
                    // Only logs here. If the file is really missing, File.ReadAllBytes in
                    // GetDecryptedCatalog throws, and the catch below logs and rethrows that
                    // exception.
                    if (!File.Exists(destinationFileFullName))
                    {
                        Log.WarnFormat("File not found <{0}>, but the DownloadEncryptedCatalogFromSource <{1}> returned"
                            , catalogFileName
                            , catalogState);
                    }

                    // The state is passed by ref, so a failed signature or decode replaces
                    // Different. This keeps the new ETag and checksum from being saved for a file
                    // that did not verify.
                    retCatalog = GetDecryptedCatalog(catalogFileName, ref catalogState, configXmlCatalog);

                    // if we downloaded a different file as compared to local file, and it verified,
                    // we will update the stored catalog settings.
                    if (catalogState.Equals(State.Different))
                    {
                        // update etag and md5 checksum.
                        configXmlCatalog.SetConfigXmlCatalog(tempEtag, tempCheckSum);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("GetGenericCatalog encountered an exception while trying to fetch the xml catalog: ", ex);
                    throw;
                }
            }
            return retCatalog;
        }

        /// <summary>
        /// Rebuilds the shared patch list from the catalog. It takes the same patches lock that
        /// GetGenericCatalog uses for the Patches type, so a rebuild cannot overlap a patch
        /// download.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateGlobalAvailableSoftwarePatchesList(XMLCatalog xmlCatalog, State xmlCatalogPartState)
        {
            object patchesLock = XmlCatalogDictionaryLockObject[CatalogTypes.Patches];
            BaseSoftware softwarePatchList = null;
            // The count is read before the lock is taken. The rebuild decision is based on that
            // earlier value.
            int patchesCountInMemory = SoftwarePatchesService.Singleton.GetGlobalPatchCount();
            lock (patchesLock)
            {
                if (xmlCatalog != null)
                {
                    // to prevent locking of GetAllAvailablePatches(), we will update the patch list only when:
                    // 1, current in memory patch list is empty
                    // 2, patch catalog has been modified
                    if (patchesCountInMemory == 0 || xmlCatalogPartState.Equals(State.Different))
                    {
                        // Clears the shared storage before rebuilding. The rebuild always starts
                        // from an empty list and never merges into the old one.
                        SoftwarePatchesService.Singleton.ClearStorage();

                        // we always want to build from scratch.
                        foreach (applicationApp app in xmlCatalog.app)
                        {
                            try
                            {
                                // Entries typed "OS" in any letter case are skipped. A null type
                                // or name throws inside the try, so that entry is ignored.
                                if (!app.type.ToUpper().Equals("OS"))
                                {
                                    // Names are matched case-insensitively through ToUpper. Any
                                    // name not listed here gets GenericSoftware.
                                    switch (app.name.ToUpper())
                                    {
                                        case "MICROSOFTINTERNETEXPLORER":
                                            softwarePatchList = new MicrosoftIESoftware(app);
                                            break;
                                        case "MEDIAPLAYER":
                                            softwarePatchList = new MicrosoftWMPSoftware(app);
                                            break;
                                        case "DATAACCESS":
                                            softwarePatchList = new MicrosoftMDACSoftware(app);
                                            break;
                                        default:
                                            softwarePatchList = new GenericSoftware(app);
                                            break;
                                    }
                                    // Each software object adds its own patches to the shared
                                    // service from its app entry and the full catalog.
                                    softwarePatchList.BuildAvailablePatchList(app, xmlCatalog);
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file from the common data directory and hands the bytes on for
        /// verification. The method is virtual, so a subclass can supply the bytes another way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual object GetDecryptedCatalog(string xmlCatalogPartDestinationFileName, ref State xmlCatalogPartState, ConfigXmlCatalog configXmlCatalog)
        {
            string destinationFileFullName = Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, xmlCatalogPartDestinationFileName);
            //Decrypt strings or the file
            return DecryptAndOrVerify(File.ReadAllBytes(destinationFileFullName), ref xmlCatalogPartState, configXmlCatalog);
        }

        /// <summary>
        /// Checks the signature first. The bloom filter is built straight from the verified bytes.
        /// Every other type is decrypted with Crypter and then decompressed. Policy parses the
        /// decompressed bytes directly, while the XML catalogs are deserialized from their text.
        /// Failures are turned into states and return null instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object DecryptAndOrVerify(byte[] xmlcatalog, ref State xmlCatalogPartState, ConfigXmlCatalog configXmlCatalog)
        {
            object retCatalog = null;

            try
            {
                // verify the signature of the downloaded content.
                byte[] verifiedBytes = KeyCzarVerifier.Instance.Verify(xmlcatalog);

                if (configXmlCatalog.CatalogType == CatalogTypes.BloomFilter)
                {
                    retCatalog = StringBloomFilter.CreateFilterFromByteArray(verifiedBytes);
                }
                else
                {
                    byte[] decryptedBytes = Crypter.DecryptByteArray(verifiedBytes);
                    // Compression.Decompress takes this by ref. The returned array is used and the
                    // length is not read afterwards.
                    int decompressedLength = 0;
                    byte[] decompressedBytes = Compression.Decompress(decryptedBytes, ref decompressedLength);

                    if (configXmlCatalog.CatalogType == CatalogTypes.Policy)
                        return Policy.FromBytes(decompressedBytes, null);

                    using (var memoryStream = new MemoryStream(decompressedBytes))
                    {
                        using (var reader = new StreamReader(memoryStream))
                        {
                            retCatalog = XMLSerialize.FromXMLToObject<XMLCatalog>(reader.ReadToEnd());
                        }
                    }
                }
            }
            catch (KeyCzarVerifyException ex)
            {
                Log.Debug("Catalog signature verification failed.", ex);
                // A bad signature is reported apart from other errors, so the caller can tell
                // tampered or corrupt content from a decode failure.
                xmlCatalogPartState = State.InvalidSignature;
            }
            catch (Exception ex)
            {
                // Includes the byte count in the log. Zero bytes usually means the file on disk
                // was empty.
                Log.Debug("Unable to decrypt the catalog of type " + configXmlCatalog.CatalogType + ". Length: " + xmlcatalog.Length, ex);
                xmlCatalogPartState = State.UnexpectedError;
            }

            return retCatalog;
        }

        #endregion

        # region Private Methods

        /// <summary>
        ///     Downloads the xml catalog.
        /// </summary>
        /// <param name="url">The download URI.</param>
        /// <param name="etag">The Etag.</param>
        /// <param name="filename"></param>
        /// <param name="checksum"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private State DownloadEncryptedCatalogFromSource(string url, ref string etag, string filename, ref string checksum)
        {
            State retVal = State.Unknown;
            string destinationDirectory = CommonAlvelioData.AlvelioCommonDataDirectory;
            string destinationFileFullName = Path.Combine(destinationDirectory, filename);

            // Creates the data directory first, because FileMode.Create below fails if the
            // directory is missing.
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
                Log.DebugFormat("Directory [{0}] was created as it didn't exist.",
                    destinationDirectory);
            }

            bool exists = File.Exists(destinationFileFullName);

            try
            {
                HttpWebRequest webReq = GetHttpWebRequest(url);

                // A null stored checksum skips this check, so an existing file is trusted as it
                // is.
                if (exists && checksum != null)
                {
                    // make sure the catalog stored on disk exactly matches the stored checksum;
                    // if there is a mismatch, make sure that the next http GET fetches the latest catalog from the 
                    // server instead of making the server think that the local version is current
                    var catFileChecksum = SecurityUtility.CalculateChecksum(destinationFileFullName);
                    // The comparison ignores letter case, so hex digests in upper or lower case
                    // still match.
                    if (!catFileChecksum.ToLower().Equals(checksum.ToLower()))
                    {
                        Log.InfoFormat("ipcRetainUpdate over Catalog mismatch for [{0}]. Path [{1}]. Local Checksum [{2}]. Catalog checksum [{3}]. Forcing full download",
                                       filename,
                                       destinationDirectory,
                                       catFileChecksum,
                                       checksum);
                        // Setting this to false affects three things: the If-None-Match header is
                        // omitted, the request is forced to fetch in full, and a later request
                        // failure is rethrown instead of falling back to the old file.
                        exists = false;
                    }
                }

                if (exists)
                {
                    // With a matching local file, the server can answer 304, which the
                    // WebException handler turns into Identical.
                    webReq.Headers["If-None-Match"] = etag;
                }
                else
                {
                    // Sends a new random GUID each time as the Cache-Control value, so no two full
                    // requests carry the same header.
                    webReq.Headers["Cache-Control"] = Guid.NewGuid().ToString();
                }

                // Falls back to the local UTC time string if the response has no Last-Modified
                // header. The value goes only into the debug log and the stats message.
                string modified = DateTime.UtcNow.ToString();

                using (WebResponse webRes = webReq.GetResponse())
                {
                    Stream stream = webRes.GetResponseStream();
                    if (stream != null)
                    {
                        using (var buffered = new BufferedStream(stream, 2048))
                        {
                            using (var reader = new StreamReader(buffered, Encoding.Default))
                            {
                                string tempCheck = etag;

                                // Replaced by the response's ETag header. If the server sends
                                // none, this becomes null, and that null is what GetGenericCatalog
                                // saves.
                                etag = webRes.Headers.Get("Etag");

                                if (webRes.Headers.Get("Last-Modified") != null)
                                    modified = webRes.Headers.Get("Last-Modified");

                                Log.DebugFormat("etag check was [{0}]. previous etag [{1}]. current etag [{2}]. Modified [{3}]",
                                    exists,
                                    tempCheck,
                                    etag,
                                    modified);

                                // Reads the body as text with Encoding.Default and writes it back
                                // with the same encoding. The signed bytes are rebuilt by decode
                                // and re-encode rather than copied as received.
                                string xmlCatalog = reader.ReadToEnd();

                                // Set before the file is written. If the write throws, the generic
                                // catch below changes it to UnexpectedError.
                                retVal = State.Different;

                                if (File.Exists(destinationFileFullName))
                                {
                                    var fi = new FileInfo(destinationFileFullName);

                                    // Clears the read-only flag so FileMode.Create can truncate
                                    // and overwrite the old file.
                                    fi.IsReadOnly = false;
                                }


                                // write the xml strings into a file.
                                using (
                                    var fileStream = new FileStream(destinationFileFullName, FileMode.Create, FileAccess.Write))
                                {
                                    long length;
                                    using (var streamWriter = new StreamWriter(fileStream, Encoding.Default))
                                    {
                                        streamWriter.Write(xmlCatalog);
                                        streamWriter.Flush();
                                        // Read after Flush while the writer is still open, so it
                                        // counts the bytes just written.
                                        length = fileStream.Length;
                                    }

                                    // calculate md5 checksum of the xml catalog that has been downloaded.
                                    checksum = SecurityUtility.CalculateChecksum(destinationFileFullName);

                                    // write xml md5 checksum into memory field.
                                    string checksumFieldType = string.Empty;

                                    // bankers.xml
                                    if (filename.ToLower() == CommonAlvelioData.CommonDataBankersXml)
                                    {
                                        _bankerXmlMd5 = checksum;
                                        checksumFieldType = "BankersCatalog";
                                    }
                                        // patches.xml 
                                    else if (filename.ToLower() == CommonAlvelioData.CommonDataPatchesXml)
                                    {
                                        _patcherXmlMd5 = checksum;
                                        checksumFieldType = "PatchCatalog";
                                    }
                                        // Policy
                                    else if (filename.ToLower() == CommonAlvelioData.PolicyFileName)
                                    {
                                        _PolicyMd5 = checksum;
                                        checksumFieldType = "PolicyMD5";
                                    }
                                        // Bloom Filter
                                    else if (filename.ToLower() == CommonAlvelioData.BloomFilterName)
                                    {
                                        _BloomFilterMd5 = checksum;
                                        checksumFieldType = "BloomfilterMD5";
                                    }
                                    else
                                    {
                                        checksumFieldType = "Unknown";
                                    }
                                    Log.DebugFormat("Catalog [{0}] Type [{1}]: wrote <{2}> Bytes. File [{3}] Checksum [{4}]",
                                        filename,
                                        checksumFieldType,
                                        length,
                                        destinationFileFullName,
                                        checksum);

                                    // Both logs run only after a new file was written. A 304 or a
                                    // failure writes neither.
                                    _logWorker.WriteToLog("Agent configuration updated", checksumFieldType + " has been updated to " + checksum, LogCategory.USER_STATS, LogEventType.UPDATER);

                                    //Only writes to statsLog if a new catalog has been downloaded
                                    _logWorker.WriteToStatsLog(new CatalogStatsMessage(_configWorker.AgentId, filename,
                                        checksum, modified));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Thrown when the response has no stream. The generic catch below turns it
                        // into UnexpectedError rather than rethrowing it.
                        throw new Exception("Cannot download the file from the the local file system");
                    }
                }
            }
            catch (WebException ex)
            {
                retVal = State.UnexpectedError;
                // ProtocolError means the server sent an HTTP status, so ex.Response holds a
                // response that can be cast and inspected.
                if (ex.Status.Equals(WebExceptionStatus.ProtocolError))
                {
                    var httpWebResponse = (HttpWebResponse)ex.Response;

                    if (httpWebResponse.StatusCode == HttpStatusCode.NotModified)
                    {
                        Log.DebugFormat("Received an HTTP 304: the file <{0}> with checksum <{1}> hasn't changed since last download",
                            filename, 
                            checksum);
                        // A 304 means the local file is current. The caller then decrypts the
                        // existing file, and the stored ETag is kept.
                        retVal = State.Identical;
                    }
                    else
                    {
                        Log.Debug("File download exception. Exception text follows.", ex);
                        // Any other HTTP error is rethrown if there is no usable local file. For
                        // example, a 500 with a file that matches its checksum returns Identical,
                        // and the old file is decoded.
                        if (!exists)
                            throw;

                        retVal = State.Identical;
                    }
                }
                else
                {
                    Log.Warn("Some unhandled web exception occurred.", ex);
                    // Non-HTTP failures such as timeouts or name resolution follow the same rule:
                    // rethrow without a usable local file, otherwise fall back to Identical.
                    if (!exists)
                        throw;

                    retVal = State.Identical;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("---File download exception. Exception text follows---------" + ex.ToString());
                // Any other error, including a failed file write, is swallowed here.
                // GetGenericCatalog then goes on to decode whatever file is on disk.
                retVal = State.UnexpectedError;
            }

            Log.DebugFormat("Returning <{0}> for the DownloadEncryptedCatalogFromSource",
                retVal);
            return retVal;
        }

        /// <summary>
        /// Builds the request through the ToWebReq extension. It writes one extra debug line when
        /// the agent id equals one fixed value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private HttpWebRequest GetHttpWebRequest(string url)
        {
            if (!string.IsNullOrEmpty(_configWorker.AgentId) && _configWorker.AgentId.Equals("12345678901234567890123456789012345678901234567890"))
            {
                Log.Debug("alvelioUpdateCommon <here> downloading" + url);
            }
            return url.ToWebReq(null);
        }
        #endregion

    }
}
