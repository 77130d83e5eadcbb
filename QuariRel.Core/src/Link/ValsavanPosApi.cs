/*
 * Talks JSON over HTTP to the ValsavanPos server for the wired agent. LoginAsync obtains a bearer
 * token, which DevicesAsync, PollAsync and ReportAsync then send with their requests. Every
 * request goes through SendAsync, which builds the request, adds the token when needed, and parses
 * the reply. It turns network errors, error statuses and unreadable replies into ApiException,
 * while a cancellation the caller asked for passes through unchanged. The token lives only in
 * memory. After SignOut, authorized calls fail with status 401 before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Fiscal;

namespace QuariRel.Core.Link
{
    /// <summary>
    /// ValsavanPos sunucusuyla konuşan istemci: giriş, kablolu cihazlar, iş sorma ve sonuç bildirme.
    /// Every failure, an unreachable server included, surfaces as ApiException.
    /// </summary>
    public sealed class ValsavanPosApi : IDisposable
    {
        private readonly HttpClient _http;
        private string _token;

        public ValsavanPosApi(string baseUrl, string userAgent)
        {
            // The trailing slash matters. HttpClient resolves relative paths such as "wired/login"
            // against BaseAddress, and without the slash the base's last path segment would be
            // replaced. The 30-second client timeout ends up in SendAsync's unreachable-server
            // branch.
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"), Timeout = TimeSpan.FromSeconds(30) };
            // Header values are ASCII; the "·" in the program's user agent is sent as "-".
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent.Replace('·', '-'));
        }

        /// <summary>
        /// True after a login whose reply carried a token, and false again after SignOut.
        /// </summary>
        public bool HasSession => _token != null;

        /// <summary>Son girişte sunucunun verdiği teknisyen yetkisi.</summary>
        public bool Technician { get; private set; }

        public async Task<LoginResult> LoginAsync(string tenantHost, string username, string password, string branchId, CancellationToken token)
        {
            var body = new JObject
            {
                ["tenant"] = tenantHost, ["username"] = username, ["password"] = password,
                ["branchId"] = string.IsNullOrEmpty(branchId) ? null : branchId,
            };
            var reply = (JObject)await SendAsync(HttpMethod.Post, "wired/login", body, false, token).ConfigureAwait(false);
            var result = new LoginResult
            {
                BranchId = (string)reply["branchId"] ?? string.Empty,
                BranchName = (string)reply["branchName"] ?? string.Empty,
                Technician = (bool?)reply["technician"] ?? false,
            };
            // A reply without a branches array gives an empty Branches list.
            result.Branches.AddRange((reply["branches"] as JArray ?? new JArray())
                .Select(b => new Branch { Id = (string)b["id"], Name = (string)b["name"] }));
            var sessionToken = (string)reply["token"];
            // A reply with no token means a branch must be chosen first. The result carries the
            // branch list, and neither _token nor Technician is changed.
            if (string.IsNullOrEmpty(sessionToken))
            {
                result.RequiresBranchSelection = true;
                return result;
            }
            _token = sessionToken;
            Technician = result.Technician;
            return result;
        }

        public async Task<List<WiredDevice>> DevicesAsync(CancellationToken token)
        {
            var reply = await SendAsync(HttpMethod.Get, "wired/devices", null, true, token).ConfigureAwait(false);
            return reply.ToObject<List<WiredDevice>>();
        }

        public async Task<PollReply> PollAsync(JObject state, CancellationToken token)
        {
            var reply = (JObject)await SendAsync(HttpMethod.Post, "wired/poll", state, true, token).ConfigureAwait(false);
            // A missing job field and an explicit JSON null are treated alike: both give JobJson
            // null. A real job is passed on as compact JSON text. NextPollSeconds falls back to 0
            // when absent.
            var job = reply["job"];
            return new PollReply
            {
                Allowed = (bool?)reply["allowed"] ?? false,
                Message = (string)reply["message"] ?? string.Empty,
                NextPollSeconds = (int?)reply["nextPollSeconds"] ?? 0,
                Config = reply["config"] as JObject,
                Device = (reply["device"] as JObject)?.ToObject<WiredDevice>(),
                JobJson = job == null || job.Type == JTokenType.Null ? null : job.ToString(Formatting.None),
            };
        }

        public Task ReportAsync(JobResult result, string serial, CancellationToken token)
        {
            var report = new JObject
            {
                ["jobId"] = result.JobId, ["serial"] = serial, ["outcome"] = OutcomeName(result.Outcome),
                ["code"] = result.Code, ["message"] = result.Message,
                ["zNo"] = result.ZNo, ["fNo"] = result.FNo, ["ejNo"] = result.EJNo, ["document"] = result.Document,
                ["date"] = result.Date, ["time"] = result.Time, ["uniqueId"] = result.UniqueId,
                ["total"] = result.Total, ["paid"] = result.Paid,
                ["payments"] = new JArray(result.Payments.Select(p => new JObject
                {
                    ["type"] = p.Type, ["name"] = p.Name, ["amount"] = p.Amount, ["info"] = p.Info,
                })),
                ["notes"] = new JArray(result.Notes),
            };
            // The task from SendAsync is returned directly, so the reply body is discarded and any
            // ApiException appears when the caller awaits the task.
            return SendAsync(HttpMethod.Post, "wired/results", report, true, token);
        }

        public void SignOut() => _token = null;

        /// <summary>
        /// Any JobOutcome value other than the three listed is reported as "failed".
        /// </summary>
        public static string OutcomeName(JobOutcome outcome)
        {
            switch (outcome)
            {
                case JobOutcome.Done: return "done";
                case JobOutcome.Interrupted: return "interrupted";
                case JobOutcome.NeedsAttention: return "needs-attention";
                default: return "failed";
            }
        }

        private async Task<JToken> SendAsync(HttpMethod method, string path, JToken body, bool authorized, CancellationToken token)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            if (authorized)
            {
                // The session check happens before anything is sent, so a missing token also
                // yields status 401 and ApiException.AuthLost is true for it.
                if (_token == null) throw new ApiException(401, "ValsavanPos oturumu yok.");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }

            HttpResponseMessage response;
            string text;
            try
            {
                response = await _http.SendAsync(request, token).ConfigureAwait(false);
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                // When the exception has an inner exception, that inner message is shown instead
                // of the wrapper's.
                throw new ApiException(0, "Sunucuya ulaşılamadı (" + (ex.InnerException ?? ex).Message + ").");
            }

            JToken reply;
            // An empty or whitespace body becomes an empty JObject, so a success without a body
            // still returns an object. Text that is not valid JSON becomes null.
            try { reply = text.Trim().Length > 0 ? JToken.Parse(text) : new JObject(); }
            catch (JsonException) { reply = null; }
            int status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                // The server's message field is used when the body is a JSON object that has one.
                // Example: a 503 with an HTML body fails to parse, so the user sees "Sunucu hatası
                // (HTTP 503)."
                var message = (string)(reply as JObject)?["message"];
                throw new ApiException(status, string.IsNullOrEmpty(message) ? "Sunucu hatası (HTTP " + status + ")." : message);
            }
            // An unreadable body is an error only on success. On an error status the generic text
            // above already covers it.
            if (reply == null) throw new ApiException(status, "Sunucunun yanıtı okunamadı.");
            return reply;
        }

        public void Dispose() => _http.Dispose();
    }

    public sealed class LoginResult
    {
        /// <summary>
        /// This is set only when the login reply had no token.
        /// </summary>
        public bool RequiresBranchSelection { get; set; }
        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public bool Technician { get; set; }

        /// <summary>Kullanıcının seçebileceği şubeler.</summary>
        public List<Branch> Branches { get; } = new List<Branch>();
    }

    public sealed class Branch
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public override string ToString() => Name;
    }

    /// <summary>Panelde şubeye tanımlı kablolu (ajanla basılan) cihaz.</summary>
    public sealed class WiredDevice
    {
        public string Serial { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; }
        public int BaudRate { get; set; }
        public string ComPort { get; set; } = string.Empty;
    }

    public sealed class PollReply
    {
        public bool Allowed { get; set; }
        public string Message { get; set; } = string.Empty;
        public int NextPollSeconds { get; set; }
        public JObject Config { get; set; }
        public WiredDevice Device { get; set; }

        /// <summary>Verilen işin JSON metni; iş yoksa null.</summary>
        public string JobJson { get; set; }
    }

    /// <summary>
    /// Status is 0 for a network failure or timeout, 401 for a missing local session or a server
    /// 401, and otherwise the server's HTTP status.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public ApiException(int status, string message) : base(message)
        {
            Status = status;
        }

        /// <summary>HTTP durum kodu; yanıt hiç gelmediyse 0.</summary>
        public int Status { get; }

        /// <summary>Oturum artık geçerli değil (401).</summary>
        public bool AuthLost => Status == 401;
    }
}
