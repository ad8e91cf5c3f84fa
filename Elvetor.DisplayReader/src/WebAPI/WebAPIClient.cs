/*
 * Fetches a reader's description and screen output from a configured web service. Each instance
 * puts its public key and reader id into every request URL, while one HttpClient serves all
 * instances; the first constructor call builds it once under a lock. Its certificate callback
 * accepts a server certificate that has no policy errors, or one whose hash matches a thumbprint
 * read from app settings at setup. Both request methods throw HttpRequestException carrying the
 * status code on a non-success response.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Elvetor.DisplayReader.Models;
using log4net;
using Newtonsoft.Json.Linq;

namespace Elvetor.DisplayReader.WebAPI
{
    internal class WebAPIClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WebAPIClient));

        private static HttpClient client;
        /// <summary>
        /// Read once, when the shared client is set up, so later changes to the app setting never
        /// reach the validation callback.
        /// </summary>
        private static string certificateThumbprint;
        private static readonly object initialiseLock = new object();

        private readonly Guid publicKey;
        private readonly string readerId;

        public async Task<Reader> GetReader()
        {
            var headerValues = GetConfiguredHeaderValues();

            log.Info("Getting reader info from web service");
            // The key goes in the path and the reader id in the query, e.g. key K and id "R1" give
            // {WebServiceURL}/reader/K?readerId=R1.
            using (var response = await client.GetAsync($"{WebServiceURL}/reader/{publicKey}?readerId={readerId}", headerValues))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Invalid response [StatusCode:{response.StatusCode}]", null, response.StatusCode);
                }

                return await response.Content.ReadAsAsync<Reader>();
            }
        }

        /// <summary>
        /// Returns the raw bytes paired with the response's media type so callers know how to
        /// interpret them; imageIndex is 0 unless given.
        /// </summary>
        public async Task<(string mediaType, byte[] content)> GetReaderScreenOutput(int screenIndex, int imageIndex = 0)
        {
            var headerValues = GetConfiguredHeaderValues();

            log.Debug("Getting reader info from web service");
            using (var response = await client.GetAsync($"{WebServiceURL}/reader/{publicKey}/screen/output?readerId={readerId}&screenIndex={screenIndex}&imageIndex={imageIndex}", headerValues))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Invalid response [StatusCode:{response.StatusCode}]", null, response.StatusCode);
                }

                var contentType = response.Content.Headers.ContentType.MediaType;
                byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                return (contentType, bytes);
            }
        }

        /// <summary>
        /// Read from app settings on every access, so unlike the thumbprint, a changed URL takes
        /// effect on the next request.
        /// </summary>
        private string WebServiceURL => ConfigurationManager.AppSettings["WebServiceURL"];

        public WebAPIClient(Guid publicKey, string readerId)
        {
            this.publicKey = publicKey;
            this.readerId = readerId;
            Initialise();
        }

        private static void Initialise()
        {
            lock (initialiseLock)
            {
                // Checking inside the lock means concurrent first constructions still build only
                // one client and handler.
                if (client != null)
                {
                    return;
                }

                certificateThumbprint = ConfigurationManager.AppSettings["WebServiceCertThumbprint"];

                var handler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = ValidateServerCertificate
                };
                client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromMinutes(3.0);

            }
        }

        private Dictionary<string, string> GetConfiguredHeaderValues()
        {
            return new Dictionary<string, string>();
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                // A certificate that passes the platform's normal checks is accepted without
                // consulting the thumbprint.
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                {
                    return true;
                }

                if (cert == null)
                {
                    return false;
                }

                // The comparison upper-cases both sides, so a thumbprint configured in lower-case
                // hex still matches the hash string.
                if (!string.IsNullOrEmpty(certificateThumbprint))
                {
                    if (cert.GetCertHashString().ToUpperInvariant().Equals(certificateThumbprint.ToUpperInvariant()))
                    {
                        log.Debug("Certificate thumbprint matches locally configured override");
                        return true;
                    }
                }
                else
                {
                    log.Error("Server certificate is not valid and no certificate thumbprint has been configured");
                }

                // Reached when the hash differs from the configured thumbprint, or after logging
                // that none is configured.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception raised during validation is passed to the application handler, and
                // the certificate is rejected.
                Application.HandleException(log, "Validating service certificate", ex);
                return false;
            }
        }

    }
}
