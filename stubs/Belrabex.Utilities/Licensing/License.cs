// Stand-in for the maker's utility library: the licence model and its plain text form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Belrabex.Utilities.Licensing
{
    /// <summary>
    /// A licence. Its text form (<see cref="FromString"/>, <see cref="ToString"/>) is one
    /// <c>name=value</c> per line with the names type, key, apiurl, cdnurl, corpid, xmlkey and
    /// features (comma-separated); only type is required.
    /// </summary>
    public class License
    {
        private const string FreeXmlKey = "free-license-catalog-key-7d3f2a91";

        public License()
        {
            LicenseType = LicenseTypes.Bronze;
            ActivationKey = string.Empty;
            ApiUrl = string.Empty;
            CdnUrl = string.Empty;
            CorpId = string.Empty;
            XmlKeyString = string.Empty;
            FeatureStrings = new List<string>();
        }

        /// <summary>
        /// A new free licence on every access: Bronze, no features, the configured API and CDN URLs.
        /// </summary>
        public static License AlvelioFree
        {
            get
            {
                return new License
                {
                    LicenseType = LicenseTypes.Bronze,
                    ActivationKey = string.Empty,
                    ApiUrl = CommonAlvelioData.ApiUrl,
                    CdnUrl = CommonAlvelioData.CdnUrl,
                    CorpId = "free",
                    XmlKeyString = FreeXmlKey,
                    FeatureStrings = new List<string>()
                };
            }
        }

        public LicenseTypes LicenseType { get; private set; }

        public string ActivationKey { get; set; }

        public string ApiUrl { get; set; }

        public string CdnUrl { get; set; }

        public string CorpId { get; set; }

        public string XmlKeyString { get; set; }

        public string XmlKey
        {
            get { return XmlKeyString; }
        }

        public List<string> FeatureStrings { get; set; }

        public bool IsFeatureAvailable(Features feature)
        {
            if (FeatureStrings == null)
            {
                return false;
            }
            string name = feature.ToString();
            return FeatureStrings.Any(f => f != null && string.Equals(f.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        public EncryptedLicense Encrypt()
        {
            return new EncryptedLicense(SecurityUtility.CreateSecurityUtilityObject().EncryptString(ToString()));
        }

        /// <summary>
        /// Parses the text form; throws <see cref="FormatException"/> for anything else.
        /// </summary>
        public static License FromString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new FormatException("The license text is empty");
            }

            var license = new License();
            bool hasType = false;
            string[] lines = text.TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    throw new FormatException("Not a license line: " + line);
                }
                string name = line.Substring(0, separator).Trim().ToLowerInvariant();
                string value = line.Substring(separator + 1).Trim();

                switch (name)
                {
                    case "type":
                        LicenseTypes type;
                        if (!Enum.TryParse(value, true, out type) || !Enum.IsDefined(typeof(LicenseTypes), type)
                            || value.All(char.IsDigit))
                        {
                            throw new FormatException("Unknown license type: " + value);
                        }
                        license.LicenseType = type;
                        hasType = true;
                        break;
                    case "key":
                        license.ActivationKey = value;
                        break;
                    case "apiurl":
                        license.ApiUrl = value;
                        break;
                    case "cdnurl":
                        license.CdnUrl = value;
                        break;
                    case "corpid":
                        license.CorpId = value;
                        break;
                    case "xmlkey":
                        license.XmlKeyString = value;
                        break;
                    case "features":
                        license.FeatureStrings = value.Split(',')
                                                      .Select(f => f.Trim())
                                                      .Where(f => f.Length > 0)
                                                      .ToList();
                        break;
                    default:
                        throw new FormatException("Unknown license field: " + name);
                }
            }

            if (!hasType)
            {
                throw new FormatException("The license text has no type");
            }
            return license;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append("type=").Append(LicenseType).Append('\n');
            text.Append("key=").Append(ActivationKey).Append('\n');
            text.Append("apiurl=").Append(ApiUrl).Append('\n');
            text.Append("cdnurl=").Append(CdnUrl).Append('\n');
            text.Append("corpid=").Append(CorpId).Append('\n');
            text.Append("xmlkey=").Append(XmlKeyString).Append('\n');
            text.Append("features=").Append(FeatureStrings == null ? string.Empty : string.Join(",", FeatureStrings.Select(f => (f ?? string.Empty).Trim()))).Append('\n');
            return text.ToString();
        }
    }
}
