using Belrabex.Utilities.Configuration;
using Belrabex.Utilities.Storage;
using System;

namespace Agent.Core.Configuration {
	/// <summary>
	/// Holds the ETag and checksum of one catalog type, mirrored in storage through the config
	/// worker.
	/// </summary>
	public class ConfigXmlCatalog : IConfigXmlCatalog {

		protected string _etag;

		protected string _checksum;

		protected CatalogTypes _catalogtype;

		/// <summary>
		/// The <see cref="Keys"/>
		/// </summary>
		private readonly Keys ETagStorageKey;

		/// <summary>
		/// The <see cref="Keys"/>
		/// </summary>
		private readonly Keys ChecksumStorageKey;

		/// <summary>
		/// The <see cref="ConfigWorker"/>
		/// </summary>
		private ConfigWorker _configWorker = null;

		/// <summary>
		/// Gets the ETag
		/// </summary>
		public string ETag {
			get { return _etag; }
		}

		/// <summary>
		/// Gets the CheckSum
		/// </summary>
		public string CheckSum {
			get { return _checksum; }
		}

		/// <summary>
		/// Gets the CatalogType
		/// </summary>
		public CatalogTypes CatalogType {
			get { return _catalogtype; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConfigXmlCatalog"/> class.
		/// </summary>
		/// <param name="configWorker">The configWorker<see cref="ConfigWorker"/></param>
		protected ConfigXmlCatalog(ConfigWorker configWorker = null) {
			// A null worker falls back to the shared ConfigWorker instance.
			_configWorker = configWorker??ConfigWorker.Instance;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConfigXmlCatalog"/> class.
		/// </summary>
		public ConfigXmlCatalog(CatalogTypes catalog) : this() {
			_catalogtype = catalog;
			// Enum.Parse is case-sensitive here, so Keys needs a member spelled exactly as the
			// catalog name followed by "checksumkey"; otherwise the constructor throws.
			ChecksumStorageKey = (Keys)Enum.Parse(typeof(Keys), catalog.ToString() + "checksumkey");
			ETagStorageKey = (Keys)Enum.Parse(typeof(Keys), catalog + "etagkey");
			_etag = _configWorker.GetValue(ETagStorageKey, true);
			_checksum = _configWorker.GetValue(ChecksumStorageKey, true);
		}

		/// <summary>
		/// The SetConfigXmlCatalog
		/// </summary>
		/// <param name="etag">The etag<see cref="string"/></param>
		/// <param name="checksum">The checksum<see cref="string"/></param>
		/// <returns>The <see cref="bool"/></returns>
		public virtual bool SetConfigXmlCatalog(string etag, string checksum) {
			try {
				// The ETag is written before the checksum, and the cached fields change only when
				// both writes report success.
				if (_configWorker.SetValue(ETagStorageKey, etag, true) && _configWorker.SetValue(ChecksumStorageKey, checksum, true)) {
					_etag = etag;
					_checksum = checksum;
					return true;
				}
				return false;
			} catch {
				return false;
			}
		}
	}
}
