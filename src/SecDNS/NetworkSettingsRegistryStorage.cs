using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Belrabex.Utilities;
using Belrabex.Utilities.DNS;
using Belrabex.Utilities.Storage;
using log4net;
using log4net.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace Agent.Core.SecDNS
{
    /// <summary>
    /// Stores and reads network interface DNS settings to and from registry
    /// </summary>
    public class NetworkSettingsRegistryStorage : BaseRegistryStorage
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NetworkSettingsRegistryStorage));

        public NetworkSettingsRegistryStorage(IRegistryKey key = null) : base(key)
        {
        }

        /// <summary>
        /// The values are written before Ping so the timestamp change follows the new settings.
        /// </summary>
        public void SetDnsInfo(DnsClientInfoBase dnsClientInfoBase)
        {
            //Set DNS servers
            UpdateClientInfo(dnsClientInfoBase.DNSServers, dnsClientInfoBase.Suffix);
            //suggest to Windows OS that we have changed values and it needs to refresh
            Ping();
        }

        public void Ping()
        {
            _registryLocalMachine.UsingWritableSubKey(CommonAlvelioData.SecDNS.TcpLinkage,
                                                      key => key.SetValue(CommonAlvelioData.SecDNS.LastUpdatedField,
                                                                      DateTime.UtcNow));
        }

        /// <summary>
        /// Updates client info
        /// </summary>
        /// <param name="dnsServers">Dns servers</param>
        /// <param name="suffix">suffix</param>
        /// <exception cref="ArgumentNullException">dnsServers is null</exception>
        public void UpdateClientInfo(List<IPAddress> dnsServers, string suffix)
        {
            _registryLocalMachine.UsingWritableSubKey(
                CommonAlvelioData.SecDNS.Parameters,
                key =>
                {
                    key.SetValue(CommonAlvelioData.SecDNS.NameServersField, string.Join(",", dnsServers.Select(d => d.ToString())));
                    key.SetValue(CommonAlvelioData.SecDNS.SuffixField, suffix);
            });
        }

        /// <summary>
        /// Gets network interface id order
        /// </summary>
        /// <returns>Network interface ids in bind order</returns>
        public IEnumerable<String> NetworkInterfaceIdBindingOrder()
        {
            // Every path shown here yields an empty sequence instead of null. Parsing is deferred
            // until the caller enumerates the result.
            return _registryLocalMachine.UsingWritableSubKey(
                CommonAlvelioData.SecDNS.TcpLinkage, key =>
                {
                    object bind = key.GetValue("Bind");
                    if (bind == null)
                    {
                        _log.ErrorFormat("{0}:Bind is not set", key);
                        return Enumerable.Empty<String>();
                    }
                    if (bind is string)
                    {
                        return ParseNetworkBindingGuids(bind.ToString());

                    }
                    if (bind is string[])
                    {
                        // A multi-string value is parsed entry by entry and flattened in order, so
                        // the binding order is kept.
                        return ((string[])bind).SelectMany(ParseNetworkBindingGuids);
                    }
                    _log.ErrorFormat("Unknown type of network bind list {0} of type {1}", bind, bind.GetType());
                    return Enumerable.Empty<String>();
                },
                name =>
                {
                    _log.ErrorFormat("Contract justification unknown {0} for NetworkBindingOrder", name);
                    return Enumerable.Empty<string>();
                });
        }

        private static IEnumerable<string> ParseNetworkBindingGuids(string bind)
        {
            // Pieces that are empty or do not parse as a GUID are dropped. A GUID is re-emitted as
            // the lowercase braced form, as ByBindingOrder matches it with NetworkInterface.Id.
            return bind.Split(new[] {CommonAlvelioData.SecDNS.TCPIP_PREFIX},StringSplitOptions.RemoveEmptyEntries)
                .Select(s =>
                {
                    Guid guid;
                    if (!Guid.TryParse(s, out guid))
                        return string.Empty;
                    return guid.ToString("B");
                })
                .Where(s => !string.IsNullOrWhiteSpace(s));
        }

        public void CacheValue(string id, InterfaceBackup backup)
        {
            _registryLocalMachine.UsingWritableSubKey(CommonAlvelioData.SecDNS.CachedStorage, key =>
            {
                key.UsingWritableSubKey(id, ikey =>
                {
                    _log.DebugFormat("Setting key: {0}, use DHCP {3}, to nameServers:{1}-{2}", id,
                                     CommonAlvelioData.SecDNS.CachedStorage, backup.UseDhcp,
                                     string.Join(",", backup.NameServers));
                    // Stored as the string "True" or "False" so bool.Parse can read it back when
                    // the backup is restored.
                    ikey.SetValue(CommonAlvelioData.SecDNS.IsDhcpField, backup.UseDhcp.ToString());
                    ikey.SetValue(CommonAlvelioData.SecDNS.NameServersField, RegistryFunctions.NameServers2RegistryObject(backup.NameServers));
                });
            });

        }

        public InterfaceBackup CachedValue(string id)
        {
            // Returns null when either the backup storage key or the interface's subkey is
            // missing, so callers must handle null.
            return _registryLocalMachine.UsingReadableSubkey<InterfaceBackup>(CommonAlvelioData.SecDNS.CachedStorage,
                                                             key =>
                                                             key.UsingReadableSubkey<InterfaceBackup>(id, RegistryCacheSubkey2InterfaceBackup,
                                                                                     name =>
                                                                                     {
                                                                                         _log.WarnFormat("No interface backup with name {0} in {1}", name, key);
                                                                                         return null;
                                                                                     }),
                                                             name =>
                                                             {
                                                                 _log.WarnFormat("No interface backup storage {0}", name);
                                                                 return null;
                                                             });
        }

        internal static InterfaceBackup RegistryCacheSubkey2InterfaceBackup(IRegistryKey ikey)
        {
            object isDhcpObject = ikey.GetValue(CommonAlvelioData.SecDNS.IsDhcpField);
            object nameServers = ikey.GetValue(CommonAlvelioData.SecDNS.NameServersField);
            //Not using DHCP if it is not indicated that we do, or if there is name servers
            return new InterfaceBackup
                       {
                           NameServers = RegistryFunctions.RegistryObject2NameServerList(nameServers),
                           UseDhcp = isDhcpObject != null ? bool.Parse(isDhcpObject.ToString()) : nameServers == null || string.IsNullOrWhiteSpace(nameServers.ToString())
                       };
        }

        /// <summary>
        /// Configures DNS servers of a network interface.
        /// </summary>
        /// <param name="id">Network interface id</param>
        /// <param name="nameServers">new nameservers to use, if empty uses DHCP</param>
        ///<param name="flushCache">if set, flushes cache</param>
        public void SetDnsServer(string id, List<IPAddress> nameServers, bool flushCache = true)
        {
            _registryLocalMachine.UsingWritableSubKey(CommonAlvelioData.SecDNS.Interfaces, key =>
             key.UsingWritableSubKey(id, ikey =>
             ikey.SetValue(CommonAlvelioData.SecDNS.NameServersField, RegistryFunctions.NameServers2RegistryObject(nameServers))));

            // The flush comes after the registry write so cached lookups are not answered from the
            // old servers.
            if (flushCache)
            {
                DnsCacheHelper.FlushMyCache();
            }
        }

        public void SetDnsToDhcp(string id)
        {
            // An empty server list means DHCP, and the cache is flushed because flushCache
            // defaults to true.
            SetDnsServer(id, new List<IPAddress>());
        }

        public void CacheInterface(string id)
        {
            // This DHCP backup is used whenever the Interfaces key or the interface's own key is
            // missing.
            var def = new InterfaceBackup {UseDhcp = true, NameServers = new List<IPAddress>()};
            InterfaceBackup backup = _registryLocalMachine.UsingReadableSubkey<InterfaceBackup>(
                CommonAlvelioData.SecDNS.Interfaces,
                key => key.UsingReadableSubkey<InterfaceBackup>(id,
                                                                ikey =>
                                                                {
                                                                    object nameServersObject = ikey.GetValue(CommonAlvelioData.SecDNS.NameServersField);
                                                                    string nameServers = nameServersObject != null ? nameServersObject.ToString() : string.Empty;
                                                                    return new InterfaceBackup
                                                                               {
                                                                                   UseDhcp = string.IsNullOrEmpty(nameServers),
                                                                                   NameServers = RegistryFunctions.RegistryObject2NameServerList(nameServers)
                                                                               };
                                                                },
                                                                name => WarnLogReturnDefault("Network interface key " + name, def)),
                key => WarnLogReturnDefault("Network interface key " + key, def));
            // An interface whose saved servers include this agent's own bind address is not
            // cached, so a later restore cannot point it back at itself. Any earlier backup for
            // the id is left untouched.
            if (backup.NameServers.Contains(CommonAlvelioData.SecDNS.BindAddress))
            {
                _log.WarnFormat("Alvelio DNS server set up to interface {0} who had itself as DNS server. Setting to DHCP", id,
                                string.Join(",", backup.NameServers),
                                RegistryFunctions.NameServers2RegistryObject(backup.NameServers));
                return;
            }
            CacheValue(id, backup);
        }

        /// <summary>
        /// Whether the network interface gets its DNS servers by DHCP, that is, has no static name servers.
        /// </summary>
        /// <param name="interfaceId">Network interface id</param>
        public bool HasDnsViaDhcp(string interfaceId)
        {
            return !InterfaceNameServers(interfaceId, CommonAlvelioData.SecDNS.NameServersField).Any();
        }

        /// <summary>
        /// Whether the registry marks the network interface as using the secure DNS server.
        /// </summary>
        /// <param name="interfaceId">Network interface id</param>
        public bool HasSecureDnsEnabled(string interfaceId)
        {
            return InterfaceNameServers(interfaceId, CommonAlvelioData.SecDNS.NameServersField).Contains(CommonAlvelioData.SecDNS.BindAddress);
        }

        /// <summary>
        /// The name servers handed out by DHCP for the network interface, or null when unknown.
        /// </summary>
        /// <param name="interfaceId">Network interface id</param>
        public IEnumerable<IPAddress> DhcpNameservers(string interfaceId)
        {
            var nameServers = InterfaceNameServers(interfaceId, "DhcpNameServer");
            return nameServers.Any() ? nameServers : null;
        }

        /// <summary>
        /// The name servers stored in the given field of the interface's key; empty when the key or field is missing.
        /// </summary>
        private List<IPAddress> InterfaceNameServers(string interfaceId, string field)
        {
            return _registryLocalMachine.UsingReadableSubkey(CommonAlvelioData.SecDNS.Interfaces,
                key => key.UsingReadableSubkey(interfaceId,
                    ikey => RegistryFunctions.RegistryObject2NameServerList(ikey.GetValue(field)),
                    name => new List<IPAddress>()),
                name => new List<IPAddress>());
        }

        /// <summary>
        /// Logs a message at the given level (Debug if none is given) and returns the default value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="message">error</param>
        /// <param name="def">default</param>
        /// <param name="level">log level</param>
        /// <returns></returns>
        private T WarnLogReturnDefault<T>(string message, T def, Level level = null)
        {
            // Debug is the default, so the missing-key messages from CacheInterface are logged at
            // Debug, not Warn.
            if (level == null)
                level = Level.Debug;
            _log.Logger.Log(typeof(NetworkSettingsRegistryStorage), level, message, null);
            return def;
        }
    }
}
