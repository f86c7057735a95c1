/*
 * Holds the shared connection state for the backend and sets it up the first time the class is
 * touched. The static constructor installs the TLS settings, picks a starting UDP endpoint and
 * site address, and builds two ServerHttpClient wrappers. It then starts two background tasks. One
 * probes the site addresses and moves both clients to the first one that answers. The other
 * fetches the UDP endpoint from the site, checks it again every 20 seconds and passes any change
 * to the VLANServerUDPConnection service. The public async methods forward to hc, except chat
 * polling, which uses chatHc.
 */
using Communication;
using Communication.RESTAPI;
using DowOnline.Api.Server;
using DowOnline.Api.VLANServer;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;

namespace LantaDor
{
    public static class Server
    {
        // outdated root certificate that is accepted because of Windows 7 with outdated certificates
        private static readonly byte[] s_oldExpiredRootCertificate = Convert.FromBase64String(
            "MIIDSjCCAjKgAwIBAgIQRK+wgNajJ7qJMDmGLvhAazANBgkqhkiG9w0BAQUFADA/MSQwIgYDVQQKExtEaWdpdGFsIFNpZ25hdHVyZSBUcnVzdCBDby4xFzAVBgNVBAMTDkRTVCBSb290IENBIFgzMB4XDTAwMDkzMDIxMTIxOVoXDTIxMDkzMDE0MDExNVowPzEkMCIGA1UEChMbRGlnaXRhbCBTaWduYXR1cmUgVHJ1c3QgQ28uMRcwFQYDVQQDEw5EU1QgUm9vdCBDQSBYMzCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAN+v6ZdQCINXtMxiZfaQguzH0yxrMMpb7NnDfcdAwRgUi+DoM3ZJKuM/IUmTrE4Orz5Iy2Xu/NMhD2XSKtkyj4zl93ewEnu1lcCJo6m67XMuegwGMoOifooUMM0RoOEqOLl5CjH9UL2AZd+3UWODyOKIYepLYYHsUmu5ouJLGiifSKOeDNoJjj4XLh7dIN9bxiqKqy69cK3FCxolkHRyxXtqqzTWMIn/5WgTe1QLyNau7Fqckh49ZLOMxt+/yUFw7BZy1SbsOFU5Q9D8/RhcQPGX69Wam40dutolucbY38EVAjqr2m7xPi71XAicPNaDaeQQmxkqtilX4+U9m5/wAl0CAwEAAaNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAQYwHQYDVR0OBBYEFMSnsaR7LHH62+FLkHX/xBVghYkQMA0GCSqGSIb3DQEBBQUAA4IBAQCjGiybFwBcqR7uKGY3Or+Dxz9LwwmglSBd49lZRNI+DT69ikugdB/OEIKcdBodfpga3csTS7MgROSR6cz8faXbauX+5v3gTt23ADq1cEmv8uXrAvHRAosZy5Q6XkjEGB5YGV8eAlrwDPGxrancWYaLbumR9YbK+rlmM6pZW87ipxZzR8srzJmwN0jP41ZL9c8PDHIyh8bwRLtTcm1D9SZImlJnt1ir/md2cXjbDaJWFBM5JDGFoqgCWjBH4d1QB7wCCZAA62RjYJsWvIjJEubSfZGL+T0yjWW06XyxV3bqxbYoOb8VZRzI9neWagqNdwvYkQsEjgfbKbYK7p2CNTUQ");

        /// <summary>
        /// Comes from Options or a built-in fallback in LoadServerAddress, and is replaced whenever
        /// the site reports a different endpoint.
        /// </summary>
        public static IPEndPoint VlanServerAddress { get; private set; }

        /// <summary>
        /// Base URI for every HttpClient created in this class; it starts as the first entry of
        /// Constants.SiteAddresses and changes only through UpdateSiteAddress.
        /// </summary>
        public static string SiteAddr;

        public static bool updateRequired = false;

        public static long lastRecievedMessage = 0;

        /// <summary>
        /// The fields are readonly, but UpdateSiteAddress swaps the HttpClient inside each wrapper,
        /// so anyone holding these references follows an address change.
        /// </summary>
        public static readonly ServerHttpClient hc;
        public static readonly ServerHttpClient chatHc;

        public static uint VirtualIp = uint.MaxValue;

        static Server()
        {
            // Done before any HttpClient below is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(OnServerCertificateValidation);

            // Must run before CreateHttpClient, which reads SiteAddr; a null SiteAddr would make
            // new Uri throw.
            LoadServerAddress();

            hc = CreateHttpClient();
            chatHc = CreateHttpClient();

            // Neither task is awaited, so early calls use the stored or fallback endpoint and the
            // first site address until these tasks finish.
            Task.Factory.StartNew(ForceLoadVlanIpAddressAndStartLoadLoop);
            Task.Factory.StartNew(SelectSiteAddress);
        }

        /// <summary>
        /// Each call binds a new HttpClient to the SiteAddr of that moment; later address changes
        /// reach only hc and chatHc.
        /// </summary>
        public static ServerHttpClient CreateHttpClient() => new ServerHttpClient(new HttpClient()
        {
            BaseAddress = new Uri(SiteAddr)
        });

        private static void LoadServerAddress()
        {
            try
            {
                // ParseIPEP throws on null, on a missing ':' or on a bad port, and any of these
                // lands in the fallback below.
                VlanServerAddress = ParseIPEP(Options.VlanServerIPEP);
            }
            catch
            {
                VlanServerAddress = new IPEndPoint(IPAddress.Parse("203.0.113.10"), 11170);
            }

            SiteAddr = Constants.SiteAddresses[0];
        }

        private static void UpdateSiteAddress(string newAddress)
        {
            // Skipping an unchanged address leaves the clients alone when the first-listed address
            // wins, because that is the startup value.
            if (SiteAddr == newAddress)
                return;

            Log.Warning("Changing site address " + SiteAddr + " => " + newAddress);
            SiteAddr = newAddress;
            // Replaces the inner HttpClient, not the wrapper, so the readonly fields stay valid.
            hc.SetHttpClient(new HttpClient()
            {
                BaseAddress = new Uri(SiteAddr)
            });
            chatHc.SetHttpClient(new HttpClient()
            {
                BaseAddress = new Uri(SiteAddr)
            });
            Log.Warning("Changed site address to " + SiteAddr);
        }

        /// <summary>
        /// Only the first address is tried at once. Every other address waits 2 seconds and is
        /// tried only if nothing has succeeded yet. The first probe whose api/OnlineState returns a
        /// success status becomes SiteAddr. For example, if the first address fails and the second
        /// and third both answer, whichever takes the lock first wins and the other returns.
        /// </summary>
        private static async Task SelectSiteAddress()
        {
            List<Task> tasks = new();

            try
            {
                object setSiteAddressLock = new object();
                bool siteAddressSucceded = false;
                // This block does not check the flag under the lock, so if the first address
                // answers, it becomes SiteAddr even after a later address was picked.
                tasks.Add(Task.Factory.StartNew(async () =>
                {
                    string siteAddress = Constants.SiteAddresses[0];
                    using HttpClient hc = new HttpClient()
                    {
                        BaseAddress = new Uri(siteAddress)
                    };

                    (await hc.GetAsync("api/OnlineState")).EnsureSuccessStatusCode();
                    lock (setSiteAddressLock)
                    {
                        siteAddressSucceded = true;
                        UpdateSiteAddress(siteAddress);
                    }
                }).Unwrap());
                foreach (var siteAddress in Constants.SiteAddresses.Skip(1))
                {
                    // The address is passed as the state argument, so each task has its own.
                    // Unwrap makes WhenAll wait for the probe itself rather than just its start.
                    tasks.Add(Task.Factory.StartNew(async (siteAddressObject) =>
                    {
                        await Task.Delay(2000);
                        // Quick check before the request; the check under the lock decides between
                        // two probes that finish together.
                        if (siteAddressSucceded)
                            return;

                        string siteAddress = (string)siteAddressObject;
                        using HttpClient hc = new HttpClient()
                        {
                            BaseAddress = new Uri(siteAddress)
                        };

                        (await hc.GetAsync("api/OnlineState")).EnsureSuccessStatusCode();
                        lock (setSiteAddressLock)
                        {
                            if (siteAddressSucceded)
                                return;

                            siteAddressSucceded = true;
                            UpdateSiteAddress(siteAddress);
                        }
                    }, siteAddress).Unwrap());
                }

                // WhenAll throws if any probe failed, such as an unreachable address. The error is
                // then logged even though another address may already have been applied.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to change site address");
            }
        }

        /// <summary>
        /// The delay comes first because ForceLoadVlanIpAddress has just fetched. A failed fetch
        /// gives null and is skipped. A changed endpoint tells the user and updates both
        /// VlanServerAddress and the UDP connection.
        /// </summary>
        private static async Task LoadVlanServerAddressLoop()
        {
            while (true)
            {
                await Task.Delay(20000);
                try
                {
                    IPEndPoint serverAddress = await TryGetVlanServerAddress();

                    // A null result is not an IPEndPoint, so failed fetches continue here.
                    if (serverAddress is not IPEndPoint)
                        continue;

                    if (!serverAddress.Equals(VlanServerAddress))
                    {
                        // MessageBox.Show holds this loop until the user closes it; each '|' in
                        // the resource text becomes a line break.
                        MessageBox.Show(ResourceService.GetString("NewVlanIpIncoming").Replace("|", "\n"));
                        VlanServerAddress = serverAddress;
                        Program.RootServiceProvider
                            .GetRequiredService<VLANServerUDPConnection>()
                            .ServAddr = serverAddress;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error occurder while loading server address");
                }
            }
        }

        /// <summary>
        /// The first fetch finishes before polling starts.
        /// </summary>
        private static async Task ForceLoadVlanIpAddressAndStartLoadLoop()
        {
            await ForceLoadVlanIpAddress();
            await LoadVlanServerAddressLoop();
        }

        /// <summary>
        /// Unlike the loop, this applies the endpoint without comparing or telling the user, and
        /// keeps the current value when the fetch returns null.
        /// </summary>
        private static async Task ForceLoadVlanIpAddress()
        {
            IPEndPoint serverAddress = await TryGetVlanServerAddress();
            if (serverAddress == null)
                return;

            VlanServerAddress = serverAddress;
            Program.RootServiceProvider
                .GetRequiredService<VLANServerUDPConnection>()
                .ServAddr = serverAddress;
        }

        private static async Task<IPEndPoint> TryGetVlanServerAddress()
        {
            try
            {
                // The string is written to Options before it is parsed, so even a value ParseIPEP
                // rejects is stored there.
                string address = await hc.DownloadUdpServerAddress();
                if (Options.VlanServerIPEP != address)
                    Options.VlanServerIPEP = address;

                return ParseIPEP(address);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to acquire server udp address");
            }

            return null;
        }

        /// <summary>
        /// A clean TLS result is accepted on every system. Only on Windows 7 or older are failures
        /// looked at further: the sole error allowed is a chain error, every non-root element must
        /// report only NoError, and the root may additionally be NotTimeValid. The root must also
        /// equal s_oldExpiredRootCertificate byte for byte. Any exception rejects.
        /// </summary>
        private static bool OnServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            try
            {
                if (errors == SslPolicyErrors.None)
                    return true;

                // errors is already non-None at this point, so this returns false on newer
                // systems.
                if (IsWindows7OrOlder() == false)
                    return errors == SslPolicyErrors.None;

                // Masks out the chain-error flag, so for example a name mismatch still rejects.
                if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
                    return false;

                var chainElements = chain.ChainElements.Cast<X509ChainElement>().ToArray();
                // The last element is the root; an empty chain throws here and the catch rejects
                // it.
                var rootStatus = chainElements[chainElements.Length - 1];
                return chainElements
                        .Take(chainElements.Length - 1)
                        .ToArray()
                        .All(cert => cert.ChainElementStatus.All(status => status.Status == X509ChainStatusFlags.NoError))
                    && rootStatus.ChainElementStatus.All(status => status.Status == X509ChainStatusFlags.NoError || status.Status == X509ChainStatusFlags.NotTimeValid)
                    && rootStatus.Certificate.RawData.SequenceEqual(s_oldExpiredRootCertificate);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to override https certificate validation");
                return false;
            }
        }

        /// <summary>
        /// By NT version numbers, major 5 and below and 6.0 or 6.1 count as old; 6.2 and above do
        /// not.
        /// </summary>
        private static bool IsWindows7OrOlder()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return false;

            if (os.Version.Major < 6)
                return true;

            if (os.Version.Major == 6
                && os.Version.Minor <= 1)
                return true;

            return false;
        }

        public static async Task<byte[]> DownloadFileByHash(Id32 fileHash)
            => await hc.DownloadFileByHash(fileHash);

        public static async Task<OnlineState> GetOnlineState()
            => await hc.GetOnlineState();

        public static async Task<ModDescription> DownloadModDescription(int id, int lang = 0)
            => await hc.DownloadModDescription(new GetModDescriptionRequest()
            {
                id = id,
                lang = lang
            });

        public static async Task<ModDescription> DownloadModDescription(string identifier)
            => await hc.DownloadModDescription(identifier);

        /// <summary>
        /// Polling goes through chatHc while SendChatMessage uses hc.
        /// </summary>
        public static async Task<ServerChatMessage[]> GetNewChatMessages()
            => await chatHc.GetNewChatMessages();

        public static async Task<ModDescription[]> GetMods(ModListRequest modType)
            => await hc.GetMods(modType);

        /// <summary>
        /// The token is read from AuthorizationService on each call.
        /// </summary>
        public static async Task SendChatMessage(string message, string author)
            => await hc.SendChatMessage(new ClientChatMessage()
            {
                Text = message,
                Author = author,
                AuthorizationToken = Program.RootServiceProvider.GetRequiredService<AuthorizationService>().Token,
            });

        public static async Task<byte[]> LoginByHwid(HWID hwid)
            => await hc.LoginByHwid(hwid);
        
        public static async Task<byte[]> EnsureLoginToken(byte[] loginToken, HWID hwid)
            => await hc.EnsureLoginToken(loginToken, hwid);

        public static async Task SubmitStats(PostStatsRequest stats)
            => await hc.SubmitStats(stats);

        /// <summary>
        /// Expects "address:port" with a literal IP address. A missing ':' throws
        /// IndexOutOfRangeException, and a port above 65535 makes ushort.Parse throw
        /// OverflowException.
        /// </summary>
        private static IPEndPoint ParseIPEP(string ipep)
        {
            string[] ipSegments = ipep.Split(':');
            return new IPEndPoint(IPAddress.Parse(ipSegments[0]), ushort.Parse(ipSegments[1]));
        }
    }
}
