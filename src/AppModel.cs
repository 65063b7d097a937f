/*
 * Wraps a JSON-over-HTTPS server for an RFID programming client: reading the account profile,
 * issuing a tag, confirming a programmed tag, and checking the latest published release.
 * CustomRfidApi keeps one HttpClient bound to a validated HTTPS base address and a token. Each
 * instance call goes through SendAsync, which serializes the payload once, retries once on
 * gateway-type statuses or transport errors, and turns other error responses into
 * InvalidOperationException. The small classes are the JSON shapes JavaScriptSerializer maps by
 * property name, hence the lowercase names. The release check is static, needs no token and uses
 * its own short-lived client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Peldevik.RfidProgrammer
{
    internal sealed class AccountProfile
    {
        public string account { get; set; }
        public int credits { get; set; }
        public bool active { get; set; }
    }

    internal sealed class IssuedTag
    {
        public string issue_id { get; set; }
        public string epc { get; set; }
        public int credits { get; set; }
        public bool reused { get; set; }
    }

    internal sealed class ErrorPayload
    {
        public string error { get; set; }
    }

    internal sealed class AppRelease
    {
        public string version { get; set; }
        public string download_url { get; set; }
    }

    internal sealed class CustomRfidApi : IDisposable
    {
        private readonly HttpClient _client;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public CustomRfidApi(string serverUrl, string token)
        {
            Uri baseUri;
            if (!Uri.TryCreate(serverUrl.TrimEnd('/') + "/", UriKind.Absolute, out baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Adresse HTTPS du serveur invalide.");
            }
            _client = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(8) };
            // The same token is sent both as a Bearer credential and in a custom header on every
            // request made through this client.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            _client.DefaultRequestHeaders.Add("X-PELDEVIK-Token", token);
            _client.DefaultRequestHeaders.UserAgent.ParseAdd("PELDEVIK-Custom-RFID/0.1.11");
        }

        public static async Task<AppRelease> LatestReleaseAsync(string serverUrl)
        {
            Uri baseUri;
            if (!Uri.TryCreate(serverUrl.TrimEnd('/') + "/", UriKind.Absolute, out baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Adresse HTTPS du serveur invalide.");
            }
            var releaseUri = new Uri(baseUri, "/wp-content/plugins/peldevik-custom-rfid/downloads/custom-rfid-release.json");
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("PELDEVIK-Custom-RFID/0.1.11");
                Exception lastError = null;
                // Three attempts, waiting 400 ms before the second and 900 ms before the third.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0) await Task.Delay(attempt == 1 ? 400 : 900).ConfigureAwait(false);
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, releaseUri))
                        {
                            // Asks intermediaries not to serve a cached copy, so a newly published
                            // release is seen.
                            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                            using (var response = await client.SendAsync(request).ConfigureAwait(false))
                            {
                                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    return new JavaScriptSerializer().Deserialize<AppRelease>(body);
                                }
                                if (attempt < 2 && IsTemporaryServerFailure(response.StatusCode)) continue;
                                // A non-success status throws HttpRequestException here. On the
                                // first two attempts the catch below takes it, so it is retried
                                // like a transport failure. On the third attempt it reaches the
                                // caller.
                                response.EnsureSuccessStatusCode();
                            }
                        }
                    }
                    catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && attempt < 2)
                    {
                        lastError = ex;
                    }
                }
                throw new InvalidOperationException("Impossible de vérifier la version disponible.", lastError);
            }
        }

        public Task<AccountProfile> ProfileAsync() { return SendAsync<AccountProfile>(HttpMethod.Get, "api/app/profile", null); }

        public Task<IssuedTag> IssueAsync(int number, string idempotencyKey)
        {
            return SendAsync<IssuedTag>(HttpMethod.Post, "api/app/issue", new Dictionary<string, object>
            {
                ["number"] = number,
                ["idempotency_key"] = idempotencyKey
            });
        }

        /// <summary>
        /// A null tidHash is sent as an empty string, so the field is always present in the body.
        /// </summary>
        public Task VerifyAsync(string issueId, string tidHash) { return SendAsync<object>(HttpMethod.Post, "api/app/verify", new Dictionary<string, object> { ["issue_id"] = issueId, ["tid_hash"] = tidHash ?? string.Empty }); }

        private async Task<T> SendAsync<T>(HttpMethod method, string relative, object payload)
        {
            // Serialized once, so a retry sends an identical body, including the same
            // idempotency_key for IssueAsync.
            var serialized = payload == null ? null : _json.Serialize(payload);

            Exception lastTransportError = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (attempt > 0) await Task.Delay(500).ConfigureAwait(false);
                try
                {
                    // A fresh request is built per attempt because an HttpRequestMessage cannot be
                    // sent twice.
                    using (var request = new HttpRequestMessage(method, relative))
                    {
                        if (serialized != null)
                        {
                            request.Content = new StringContent(serialized, Encoding.UTF8, "application/json");
                        }
                        using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                        {
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                // Calls typed as object, such as VerifyAsync, ignore the body. An
                                // empty or blank body yields null instead of a deserialization
                                // error.
                                if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(body)) return default(T);
                                return _json.Deserialize<T>(body);
                            }
                            if (IsTemporaryServerFailure(response.StatusCode))
                            {
                                // The first temporary status retries after 500 ms. The second
                                // throws immediately without falling through to the error-payload
                                // handling.
                                if (attempt < 1) continue;
                                throw TemporaryServerUnavailable();
                            }

                            ErrorPayload error = null;
                            // A body that is not JSON, such as an HTML error page, leaves error
                            // null and the fallback message is used. For example, a 403 gives
                            // "(403)".
                            try { error = _json.Deserialize<ErrorPayload>(body); } catch {}
                            var message = error == null || string.IsNullOrWhiteSpace(error.error) ? "Le serveur a refusé l’opération (" + (int)response.StatusCode + ")." : error.error;
                            // Status 402 replaces whatever message the server sent.
                            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                            {
                                throw new InvalidOperationException("Crédit insuffisant. Rechargez votre compte sur vendor.example/custom-rfid.");
                            }
                            throw new InvalidOperationException(message);
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    lastTransportError = ex;
                }
                catch (TaskCanceledException ex)
                {
                    lastTransportError = ex;
                }
            }
            throw TemporaryServerUnavailable(lastTransportError);
        }

        private static InvalidOperationException TemporaryServerUnavailable(Exception inner = null)
        {
            return new InvalidOperationException("Le serveur Custom RFID est momentanément indisponible. Réessayez dans quelques secondes : la même opération ne sera pas débitée deux fois.", inner);
        }

        private static bool IsTemporaryServerFailure(System.Net.HttpStatusCode statusCode)
        {
            int code = (int)statusCode;
            // Only these four 5xx codes count as temporary. 501 and every 4xx are treated as
            // definitive refusals.
            return code == 500 || code == 502 || code == 503 || code == 504;
        }

        public void Dispose() { _client.Dispose(); }
    }
}
