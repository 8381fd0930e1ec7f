using System;
using log4net;
using System.Reflection;
using Belrabex.Utilities;
using Belrabex.Utilities.Configuration;
using Belrabex.Utilities.Storage;

namespace Agent.Core.Configuration
{
	/// <summary>
	/// Defines the <see cref="RegistryStorage" />
	/// </summary>
	public class RegistryStorage : BaseRegistryStorage
	{
		/// <summary>
		/// Gets the Logger
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Initializes a new instance of the <see cref="RegistryStorage"/> class.
		/// </summary>
		public RegistryStorage():base() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="RegistryStorage"/> class.
		/// </summary>
		/// <param name="key">The <see cref="IRegistryKey"/></param>
		public RegistryStorage(IRegistryKey key) : base(key) { }

		/// <summary>
		/// Defines the Locker
		/// </summary>
		private static readonly object Locker = new object();

		/// <summary>
		/// Defines the _instance
		/// </summary>
		static volatile RegistryStorage _instance;


		/// <summary>
		/// The Instance
		/// </summary>
		/// <returns>The <see cref="RegistryStorage"/></returns>
		public static RegistryStorage Instance()
		{
			// Double-checked locking; the volatile field keeps the second null check from seeing a
			// partly built instance.
			if (_instance == null)
			{
				lock (Locker)
				{
					if (_instance == null)
					{
						_instance = new RegistryStorage();
					}
				}
			}
			return _instance;
		}

		/// <summary>
		/// The InsertProxySettings
		/// </summary>
		/// <param name="proxyhost">The proxyhost<see cref="string"/></param>
		/// <param name="proxyport">The proxyport<see cref="string"/></param>
		/// <param name="proxyuserid">The proxyuserid<see cref="string"/></param>
		/// <param name="proxypwd">The proxypwd<see cref="string"/></param>
		/// <param name="proxydomain">The proxydomain<see cref="string"/></param>
		/// <param name="proxytype">The proxytype<see cref="string"/></param>
		/// <param name="datecreated">The datecreated<see cref="DateTime"/></param>
		/// <returns>The <see cref="bool"/></returns>
		public bool InsertProxySettings(string proxyhost, string proxyport, string proxyuserid, string proxypwd, string proxydomain, string proxytype, DateTime datecreated)
		{
			try
			{
				// Writes under the local machine hive, which needs write access there; any failure
				// is logged and reported as false.
				_registryLocalMachine.UsingWritableSubKey("Software\\Csis\\MultiThreadedDownloaderSettings\\ProxySettings", key =>
				{
					// Nulls are stored as empty strings, so they read back as empty, not missing. The
					// password is stored encrypted.
					key.SetValue("PROXY_HOST", proxyhost ?? string.Empty);
					key.SetValue("PROXY_PORT", proxyport ?? string.Empty);
					key.SetValue("PROXY_USERNAME", proxyuserid ?? string.Empty);
					key.SetValue("PROXY_PWD", SecurityUtility.CreateSecurityUtilityObject().EncryptString(proxypwd ?? string.Empty));
					key.SetValue("PROXY_DOMAIN", proxydomain ?? string.Empty);
					key.SetValue("PROXY_TYPE", proxytype ?? string.Empty);
					// Stored as a tick count; BuildProxySettings parses it back with long.Parse.
					key.SetValue("PROXY_CREATE_DATE", datecreated.Ticks);
				});
			}
			catch (Exception ex)
			{
				Logger.Debug("An error occurred on InsertProxySettings", ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The DeleteProxySettings
		/// </summary>
		/// <returns>The <see cref="bool"/></returns>
		internal bool DeleteProxySettings()
		{
			try
			{
				// Removes the ProxySettings key with its values; any exception yields false.
				_registryLocalMachine.UsingWritableSubKey("Software\\Csis\\MultiThreadedDownloaderSettings",
				key => key.DeleteSubKey("ProxySettings"));
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The GetProxySettings
		/// </summary>
		/// <returns>The <see cref="ProxySettings"/></returns>
		internal ProxySettings GetProxySettings()
		{
			try
            {
                return _registryLocalMachine.UsingReadableSubkey("Software\\Csis\\MultiThreadedDownloaderSettings\\ProxySettings",
				key =>
				{
					// A null key means the path does not exist, and default settings are returned
					// instead.
					if (key != null)
					{
						return BuildProxySettings(key);
					}
					Logger.Debug("Proxy settings does not exist.");
					return new ProxySettings();
				});
			}
			catch (Exception ex)
			{
				// Errors also yield default settings, so callers cannot tell a failure from absent
				// settings.
				Logger.Debug("Resolve proxy error: " + ex);
				return new ProxySettings();
			}
		}

		/// <summary>
		/// The BuildProxySettings
		/// </summary>
		/// <param name="key">The key<see cref="IRegistryKey"/></param>
		/// <returns>The <see cref="ProxySettings"/></returns>
		private static ProxySettings BuildProxySettings(IRegistryKey key)
		{
			var paramHost = key.GetValue("PROXY_HOST");
			var paramPort = key.GetValue("PROXY_PORT");
			var paramUser = key.GetValue("PROXY_USERNAME");
			var paramPwd = key.GetValue("PROXY_PWD");
			var paramDomain = key.GetValue("PROXY_DOMAIN");
			var paramType = key.GetValue("PROXY_TYPE");
			var paramCreateDate = key.GetValue("PROXY_CREATE_DATE");

			// Missing values become empty strings and a missing create date becomes a fixed tick
			// count; a non-numeric stored date makes long.Parse throw, which GetProxySettings
			// catches.
			var proxySettings = new ProxySettings
			{
				ProxyHost = paramHost == null ? string.Empty : paramHost.ToString(),
				ProxyPort = paramPort == null ? string.Empty : paramPort.ToString(),
				ProxyUsername = paramUser == null ? string.Empty : paramUser.ToString(),
				ProxyPwd = paramPwd == null ? string.Empty : SecurityUtility.CreateSecurityUtilityObject().DecryptString(paramPwd.ToString()),
				ProxyDomain = paramDomain == null ? string.Empty : paramDomain.ToString(),
				ProxyType = paramType == null ? string.Empty : paramType.ToString(),
				CreateDate = new DateTime(long.Parse(paramCreateDate == null ? "645582272000000000" : paramCreateDate.ToString()))
			};
			return proxySettings;
		}

	}
}
