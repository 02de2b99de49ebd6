/*
 * Supplies the installer's environment: a file system, a logger, the default Rx scheduler and one
 * HttpClient cached per base address. Each GetHttpClient call first builds a proxy from the
 * current settings through ConfigureProxy, which also sets the shared _useSystemProxy flag. It
 * then compares that proxy with the one stored for the base address and replaces the cached client
 * when the address, credentials or system-proxy choice differ. _clients and _proxies change
 * together, only under a lock on _clients, and Dispose releases the cached clients.
 */
using Deployment.Common;
using Deployment.Common.IO;
using Deployment.UpdateScheduler;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http;
using System.Reactive.Concurrency;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Hands out one cached HttpClient per base address and rebuilds it when the proxy settings no
    /// longer match the proxy it was built with.
    /// </summary>
    public sealed class ProductionEnvironment : IEnvironment, IDisposable
    {
        private readonly ISettingsProvider _settingsProvider;
        /// <summary>
        /// Client cached per base address; entries are added and removed only while this
        /// dictionary's lock is held.
        /// </summary>
        private readonly Dictionary<Uri, HttpClient> _clients = [];
        /// <summary>
        /// Proxy each cached client was built with, compared on the next request to decide on a
        /// rebuild; null covers both a direct connection and a system proxy that is not a WebProxy.
        /// </summary>
        private readonly Dictionary<Uri, WebProxy?> _proxies = [];
        /// <summary>
        /// Rewritten by every ConfigureProxy call and then read by GetHttpClient for UseProxy and
        /// the rebuild check, so it reflects the most recent call on this instance.
        /// </summary>
        private bool _useSystemProxy;

        public ProductionEnvironment(IFileSystem fileSystem, ILogger<ProductionEnvironment> logger, ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;
            FileSystem = fileSystem;
            Logger = logger;
        }

        /// <summary>
        /// Three cases: UseSystemProxy false with a non-empty address gives an explicit proxy with
        /// the stored credentials, true gives the system proxy, and anything else, including a null
        /// address or unset flag, gives null with _useSystemProxy false.
        /// </summary>
        private WebProxy? ConfigureProxy()
        {
            WebProxy? proxy = null;
            _useSystemProxy = false;
            var settings = _settingsProvider.GetSettings(null);
            if (settings.UseSystemProxy == false && settings.ProxyAddress?.Length > 0)
            {
                try
                {
                    // An address that Uri cannot parse throws; the exception is swallowed and
                    // proxy stays null.
                    proxy = new WebProxy(new Uri(settings.ProxyAddress)) { Credentials = settings.ProxyCredentials };
                }
                catch { }
            }
            else if (settings.UseSystemProxy == false && settings.ProxyAddress?.Length == 0)
            {
                proxy = null;
            }
            else if (settings.UseSystemProxy == true)
            {
                _useSystemProxy = true;
                // The as cast yields null when the system proxy is not a WebProxy, so UseProxy
                // stays true with no explicit Proxy and the handler falls back to its default
                // proxy.
                proxy = WebRequest.GetSystemWebProxy() as WebProxy;
            }
            return proxy;
        }


        public HttpClient GetHttpClient(Uri baseAddress)
        {
            var proxy = ConfigureProxy();
            // Credentials are resolved for the Basic scheme at the target address, so the check
            // below compares user name and password values rather than credential objects.
            var proxyCredentials = proxy?.Credentials?.GetCredential(baseAddress, "Basic");
            HttpClient client;
            WebProxy? currentProxy;
            lock (_clients)
            {
                if (!_clients.ContainsKey(baseAddress))
                {
                    client = new(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null || _useSystemProxy }) { BaseAddress = baseAddress };
                    _proxies[baseAddress] = proxy;
                    _clients.Add(baseAddress, client);
                }
                else
                {
                    client = _clients[baseAddress];
                }
                // Read inside the lock so currentProxy belongs to the same cache entry as client.
                _proxies.TryGetValue(baseAddress, out currentProxy);
            }
            var currentProxyCredentials = currentProxy?.Credentials?.GetCredential(baseAddress, "Basic");
            // The check is against the proxy stored for this base address. A client created just
            // above always matches it and is kept.
            if (proxy?.Address != currentProxy?.Address
                || proxyCredentials?.UserName != currentProxyCredentials?.UserName
                || proxyCredentials?.Password != currentProxyCredentials?.Password
                || _useSystemProxy != _settingsProvider.GetSettings(null).UseSystemProxy)
            {
                lock (_clients)
                {
                    // Disposing the HttpClient also disposes the handler it was built with, before
                    // a replacement using the new proxy is stored under the same key.
                    client.Dispose();
                    _clients.Remove(baseAddress);
                    client = new(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null || _useSystemProxy }) { BaseAddress = baseAddress };
                    _proxies[baseAddress] = proxy;
                    _clients.Add(baseAddress, client);
                }
            }
            return client;
        }
        public IFileSystem FileSystem { get; }
        public ILogger Logger { get; }

        public IScheduler Scheduler { get; } = DefaultScheduler.Instance;

        public void ConfigureHttpClient(HttpClient httpClient) { }

        /// <summary>
        /// Disposes each cached client but leaves both dictionaries filled.
        /// </summary>
        public void Dispose()
        {
            foreach (var client in _clients)
            {
                client.Value?.Dispose();
            }
        }
    }

}
