/*
 * Runs a background worker thread that repeatedly drains queued actions, checks the ValsavanPos
 * login, makes sure a fiscal device is connected, resumes any half-finished receipt from the
 * journal, retries unreported results, polls the server with the device state and prints any job
 * it receives. Public methods called from other threads do not touch the device themselves; they
 * put actions on a queue that the worker runs in Drain or while it waits in Idle. Status text and
 * the light live in one shared AgentStatus guarded by a lock, and each change is published as a
 * copy through StatusChanged. Start must run before anything is processed, and Dispose cancels the
 * loop and waits up to three seconds for the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Link;
using QuariRel.Core.Storage;
using QuariRel.Core.Util;

namespace QuariRel.Windows
{
    /// <summary>
    /// Programın tüm davranışı. Cihaz nesnelerine yalnız tek iş parçacığından dokunulur; dışarıdan gelen
    /// her komut kuyruğa konularak oradan çalıştırılır.
    /// </summary>
    public sealed class AgentHost : IRunnerHost, IDisposable
    {
        /// <summary>
        /// Three-part assembly version (major.minor.build), sent in the poll state and in the API
        /// client's agent string.
        /// </summary>
        public static readonly string Version =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Actions here run only on the worker thread. A null entry is a wake-up marker: Idle
        /// returns early on it and Drain skips it.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        /// <summary>
        /// Cancelled by Dispose; ends Loop, cuts Idle short and is passed into blocking device and
        /// API calls.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly AgentStatus _status = new AgentStatus();
        /// <summary>
        /// Guards _status, which the worker writes and other threads read through Status.
        /// </summary>
        private readonly object _statusLock = new object();
        /// <summary>
        /// Refilled from each poll reply's config; the device gets lambdas rather than numbers, so
        /// it reads the current timeouts on every use.
        /// </summary>
        private readonly RunnerOptions _options = new RunnerOptions();
        /// <summary>
        /// Time of the last successful connect or echo; KeepAlive uses it to echo at most once
        /// every 30 seconds.
        /// </summary>
        private DateTime _lastEcho = DateTime.MinValue;
        private ValsavanPosApi _api;
        private Thread _thread;
        /// <summary>
        /// Set when the stored credentials are missing or rejected; it stops polling until
        /// LoginAsync succeeds and clears it. SignOut leaves it as it is.
        /// </summary>
        private bool _loginInvalid;
        /// <summary>
        /// Seconds to wait after a failed connect; it doubles per failure (3, 6, 12, then capped at
        /// 15) and resets to 3 after a success.
        /// </summary>
        private int _deviceBackoff = 3;

        public AgentHost(AgentSettings settings)
        {
            Settings = settings;
            Log = new FileLog(System.IO.Path.Combine(AgentSettings.DataDirectory, "gunluk"));
            Journal = new FileJobJournal(AgentSettings.DataDirectory);
            Results = new ResultStore(AgentSettings.DataDirectory);
            var device = new GmpDevice(() => _options.CommandTimeoutMs,
                                       () => _options.PrintMfTimeoutMs,
                                       () => _options.CardTimeoutSeconds * 1000);
            Session = new DeviceSession(device, m => Log.Write("[cihaz] " + m));
            // The serial is read through a lambda, so the runner always sees the identity of the
            // device that is connected at that moment.
            Runner = new ReceiptRunner(device, Journal, this, _options, Session.Tables, () => Session.Identity.Serial);
        }

        public AgentSettings Settings { get; }
        public FileLog Log { get; }
        public FileJobJournal Journal { get; }
        public ResultStore Results { get; }
        public DeviceSession Session { get; }
        public ReceiptRunner Runner { get; }

        public event Action<AgentStatus> StatusChanged;
        public event Action<string, string, bool> Notify;

        /// <summary>
        /// Returns a copy taken under the lock, so callers never see a half-applied update.
        /// </summary>
        public AgentStatus Status { get { lock (_statusLock) return _status.Copy(); } }

        /// <summary>
        /// The DLL is prepared for the current plan before the thread starts; the thread is a
        /// background thread, so it does not keep the process alive.
        /// </summary>
        public void Start()
        {
            DeviceSession.PrepareDll(CurrentPlan());
            _api = NewApi();
            _thread = new Thread(Loop) { IsBackground = true, Name = "IxriVia" };
            _thread.Start();
            Log.Write("QuariRel " + Version + " başladı (" + Environment.MachineName + ").");
        }

        /// <summary>Cihaz zincirini çalışma iş parçacığında yürüt (ayar ekranı ve ikincil işlemler için).</summary>
        public Task<T> Run<T>(Func<T> action)
        {
            // The task completes only when the worker reaches the action, at the start of a step
            // or during Idle, so it can wait behind a receipt that is being printed. Exceptions
            // are carried into the task.
            var tcs = new TaskCompletionSource<T>();
            _queue.Add(() =>
            {
                try { tcs.SetResult(action()); } catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        /// <summary>ValsavanPos'a giriş. İşletme/şube seçimi gerekiyorsa önce onu yaptırır.</summary>
        public async Task<LoginResult> LoginAsync(string username, string password, string branchId)
        {
            // A fresh client is used so the running one keeps working until this login succeeds;
            // on failure the new client is disposed and the error is rethrown.
            var api = NewApi();
            LoginResult first;
            try { first = await api.LoginAsync(Settings.TenantHost, username, password, branchId, CancellationToken.None).ConfigureAwait(false); }
            catch { api.Dispose(); throw; }
            // When branch selection is needed, nothing is saved and the result is returned so the
            // caller can ask for a branch and call again with its id.
            if (first.RequiresBranchSelection) { api.Dispose(); return first; }

            // Only after a full login are the credentials stored, the password DPAPI-protected,
            // and the technical override turned off.
            Settings.Username = username.Trim();
            Settings.PasswordProtected = Secrets.Protect(password);
            Settings.BranchId = first.BranchId;
            Settings.BranchName = first.BranchName;
            ClearOverride("yeniden giriş");
            Settings.Save();
            _loginInvalid = false;
            var old = _api;
            _api = api;
            // The old client is disposed on the worker thread, once no call of its is running.
            if (old != null) _queue.Add(old.Dispose);
            Log.Write("ValsavanPos girişi: " + Settings.Username + " / " + Settings.BranchName + ".");
            // Wake puts a null action in the queue so Idle returns early and the new login is
            // used at once.
            Wake();
            return first;
        }

        /// <summary>
        /// Before Start creates a client this yields an empty list instead of calling the server.
        /// </summary>
        public Task<List<WiredDevice>> DevicesAsync() =>
            _api != null ? _api.DevicesAsync(CancellationToken.None) : Task.FromResult(new List<WiredDevice>());

        /// <summary>
        /// Requires a stored, still valid login; the client's own flag decides, and only when there
        /// is no client yet is the stored username's suffix checked.
        /// </summary>
        public bool Technician => Settings.HasLogin && !_loginInvalid &&
            (_api?.Technician ?? Settings.Username.EndsWith("@pos-vendor.example", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A port or baud rate of zero or less becomes 7500 or 115200. Settings are saved at once,
        /// but the disconnect is queued so the worker drops the old connection and the next step
        /// connects with the new plan.
        /// </summary>
        public void SelectDevice(WiredDevice device)
        {
            Settings.DeviceSerial = device.Serial;
            Settings.DeviceName = device.Name;
            Settings.DeviceConnection = device.Connection;
            Settings.DeviceIp = device.Ip;
            Settings.DevicePort = device.Port > 0 ? device.Port : 7500;
            Settings.DeviceBaudRate = device.BaudRate > 0 ? device.BaudRate : 115200;
            Settings.DeviceComPort = device.ComPort;
            ClearOverride("cihaz seçildi");
            Settings.Save();
            _queue.Add(() => Session.Disconnect());
            Log.Write("Cihaz seçildi: " + device.Serial + " " + device.Name + " (" + device.Connection + " " + device.Ip + ").");
        }

        /// <summary>Panelde ayarlanan bağlantı artık kullanılacağı için teknik ekrandaki geçici ayar kapatılır.</summary>
        private void ClearOverride(string reason)
        {
            if (Settings.Override != null && Settings.Override.Enabled)
            {
                Settings.Override.Enabled = false;
                Log.Write("Teknik ekrandaki geçici bağlantı kapatıldı (" + reason + "); paneldeki ayar kullanılıyor.");
            }
        }

        /// <summary>
        /// Clears the username, password and refresh token but keeps branch and device settings;
        /// Wake makes the loop re-check the login at once.
        /// </summary>
        public void SignOut()
        {
            Settings.Username = string.Empty;
            Settings.PasswordProtected = string.Empty;
            Settings.RefreshTokenProtected = string.Empty;
            Settings.Save();
            _api?.SignOut();
            Log.Write("ValsavanPos oturumu kapatıldı.");
            Wake();
        }

        /// <summary>
        /// The drop is queued so it runs on the worker thread like every other device access.
        /// </summary>
        public void Reconnect() { _queue.Add(() => Session.Disconnect()); }

        // ------------------------------------------------------------------ çalışma döngüsü

        private void Loop()
        {
            // Any exception other than cancellation is logged and followed by a 10-second Idle, so
            // a repeating failure does not spin; cancellation ends the loop.
            var token = _stop.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    Step(token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Write("Beklenmeyen hata: " + ex);
                    try { Idle(10); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// One pass of the loop. The order matters: queued actions first, then login, device, an
        /// unfinished receipt before any new job, pending results before the poll, and the poll
        /// last.
        /// </summary>
        private void Step(CancellationToken token)
        {
            Drain();

            if (!Settings.HasLogin || _loginInvalid)
            {
                SetValsavanPos(_loginInvalid ? "Giriş geçersiz (şifre değişmiş ya da kullanıcı kapalı) — yeniden giriş yapın." : "ValsavanPos girişi yapılmadı.", Light.Red);
                // Connects with an empty expected serial, so any device is accepted while there is
                // no login.
                EnsureDevice(false);   // giriş olmasa da cihaz okunabilsin
                Idle(5);
                return;
            }
            // Without a session a silent login with the stored password is tried; a failure waits
            // 30 seconds.
            if (!_api.HasSession && !SilentLogin()) { Idle(30); return; }

            // No device chosen yet: auto-selection succeeds only when the panel lists exactly one
            // device, otherwise wait 15 seconds.
            if (Settings.DeviceSerial.Length == 0 && !AutoSelectDevice(token)) { Idle(15); return; }
            if (!EnsureDevice(true)) { Idle(_deviceBackoff); _deviceBackoff = Math.Min(_deviceBackoff * 2, 15); return; }
            _deviceBackoff = 3;

            // Yarım kalan bir fiş varsa önce onu açıklığa kavuştur.
            var progress = Journal.Load();
            if (progress != null)
            {
                SetActivity("Yarım kalan fiş sürdürülüyor…", Light.Yellow);
                Finish(Runner.Resume(progress, token), fromApi: true);
                return;
            }

            // Earlier results that could not be sent are retried before asking for new work.
            FlushResults(token);

            PollReply reply;
            // The worker is synchronous, so the async call is blocked on here.
            try { reply = _api.PollAsync(StateJson(), token).GetAwaiter().GetResult(); }
            catch (ApiException ex) { HandleApiError(ex); return; }

            // Config and connection changes from the panel are adopted on every poll, even when
            // jobs are not allowed.
            _options.Apply(reply.Config);
            UpdateDevice(reply.Device);

            if (!reply.Allowed)
            {
                SetValsavanPos(reply.Message.Length > 0 ? reply.Message : "ValsavanPos bu cihaza iş göndermiyor.", Light.Red);
                // Waits at least 60 seconds: NextPollSeconds 20 waits 60, 90 waits 90.
                Idle(Math.Max(reply.NextPollSeconds, 60));
                return;
            }
            // A null light keeps the current light, except that Update turns red to green when the
            // device is paired and the login is valid.
            SetValsavanPos("Bağlı — " + Settings.Username + " / " + Settings.BranchName, null);

            if (reply.JobJson != null)
            {
                RunJob(reply.JobJson, token);
                return;
            }

            // The device is only echoed when there is no job to run.
            KeepAlive();
            SetActivity("Fiş bekleniyor.", Light.Green);
            // With NextPollSeconds of zero or less the next step polls again without waiting.
            if (reply.NextPollSeconds > 0) Idle(reply.NextPollSeconds);
        }

        private void RunJob(string json, CancellationToken token)
        {
            FiscalJob job;
            try { job = FiscalJob.Parse(json); }
            catch (Exception ex)
            {
                Log.Write("İş okunamadı: " + ex.Message);
                // A job with an id is reported failed, so the server does not hand it out again;
                // without one the next poll waits.
                var id = (string)(JToken.Parse(json) as JObject)?["jobId"];
                if (string.IsNullOrEmpty(id)) Idle(15);
                else Finish(JobResult.Fail(id, 0, "İş okunamadı: " + ex.Message), fromApi: true);
                return;
            }

            // A job handed out again after it already has a stored result is only reported again,
            // so the receipt is never printed twice.
            var previous = Results.Find(job.JobId);
            if (previous != null)
            {
                // Sonuç zaten var; fiş yeniden basılmaz.
                Log.Write("İş " + job.JobId + " daha önce sonuçlandı; fiş yeniden basılmadı, sonuç tekrar bildirildi.");
                Report(previous, token);
                return;
            }

            Log.Write(string.Format("İş alındı: {0} ({1} kalem, {2}{3}).",
                job.JobId, job.Lines.Count, JobPlanner.Money(job.Total), job.Invoice ? ", fatura" : string.Empty));
            SetActivity("Fiş basılıyor…", Light.Yellow);
            Finish(Runner.Execute(job, token), fromApi: true);
        }

        /// <summary>
        /// Logs the result, records it as the last job, sets the activity and light by outcome and,
        /// when fromApi is true, stores and reports it.
        /// </summary>
        private void Finish(JobResult result, bool fromApi)
        {
            Log.Write("Sonuç " + result.JobId + ": " + ValsavanPosApi.OutcomeName(result.Outcome) + " — " + result.Message +
                " " + (result.FNo > 0 ? string.Format("(Z {0} / Fiş {1})", result.ZNo, result.FNo) : string.Empty) +
                " " + string.Join(" ", result.Notes));

            // For example "14:05 <message> Fiş 123"; the receipt part is left out when FNo is
            // zero.
            lock (_statusLock)
                _status.LastJob = string.Format("{0:HH:mm} {1}{2}", DateTime.Now, result.Message,
                    result.FNo > 0 ? string.Format(" Fiş {0}", result.FNo) : string.Empty);

            switch (result.Outcome)
            {
                case JobOutcome.Done:
                    SetActivity("Fiş basıldı.", Light.Green);
                    break;
                case JobOutcome.Interrupted:
                    // After an interruption the connection is dropped so the next step reconnects
                    // from scratch.
                    Session.Disconnect();
                    SetActivity(result.Message, Light.Red);
                    Notify?.Invoke("Cihaz bağlantısı", result.Message, true);
                    break;
                default:
                    SetActivity(result.Message, Light.Red);
                    // NeedsAttention gets its own title; every other outcome that is neither Done
                    // nor Interrupted is shown as a failed print.
                    Notify?.Invoke(result.Outcome == JobOutcome.NeedsAttention ? "Cihazda yarım fiş" : "Fiş basılamadı", result.Message, true);
                    break;
            }

            if (!fromApi) return;
            // Sonucu yerelde tut; gönderilemezse sonra yeniden denenir.
            Results.Add(result);
            Report(result, _stop.Token);
        }

        /// <summary>
        /// On ApiException the result stays unreported and FlushResults retries it before each
        /// poll; other exceptions go up to Loop.
        /// </summary>
        private void Report(JobResult result, CancellationToken token)
        {
            try
            {
                _api.ReportAsync(result, Session.Identity.Serial, token).GetAwaiter().GetResult();
                Results.MarkReported(result.JobId);
            }
            catch (ApiException ex)
            {
                Log.Write("Sonuç gönderilemedi (" + ex.Status + "): " + ex.Message + " — sonra yeniden denenecek.");
                // Signing the client out makes the next step log in again before anything else is
                // sent.
                if (ex.AuthLost) _api.SignOut();
            }
        }

        private void FlushResults(CancellationToken token)
        {
            // Interrupted results are left out of the retry, so they are never re-sent from here.
            foreach (var r in Results.Unreported().Where(r => r.Outcome != JobOutcome.Interrupted))
                Report(r, token);
        }

        /// <summary>
        /// Logs in with the stored password. An empty password, from never having stored one or
        /// from Unprotect failing under another Windows account, marks the login invalid.
        /// </summary>
        private bool SilentLogin()
        {
            var password = Secrets.Unprotect(Settings.PasswordProtected);
            if (password.Length == 0) { _loginInvalid = true; return false; }
            try
            {
                var result = _api.LoginAsync(Settings.TenantHost, Settings.Username, password,
                    Settings.BranchId, _stop.Token).GetAwaiter().GetResult();
                // A stored branch that no longer suffices leaves the user to log in again and
                // choose one.
                if (result.RequiresBranchSelection) { _loginInvalid = true; return false; }
                SetValsavanPos("Bağlı — " + Settings.Username + " / " + Settings.BranchName, null);
                return true;
            }
            catch (ApiException ex)
            {
                // 400, 401 and 403 are treated as rejected credentials; other statuses count as
                // the server being unreachable, and Step retries after 30 seconds.
                if (ex.Status == 400 || ex.Status == 401 || ex.Status == 403)
                {
                    _loginInvalid = true;
                    Log.Write("Kayıtlı bilgilerle giriş reddedildi: " + ex.Message);
                    Notify?.Invoke("ValsavanPos girişi", "Giriş reddedildi; programa yeniden giriş yapın. Bu arada fiş basılmaz.", true);
                }
                else SetValsavanPos("ValsavanPos'a ulaşılamıyor: " + ex.Message, Light.Red);
                return false;
            }
        }

        private void HandleApiError(ApiException ex)
        {
            // Waits are set by status: 404 waits 60 seconds, other errors 15, and lost
            // authorisation returns at once.
            if (ex.AuthLost) { _api.SignOut(); return; }     // sonraki adımda giriş yeniden denenir
            if (ex.Status == 404)
            {
                SetValsavanPos("ValsavanPos sunucusunda kablolu cihaz desteği henüz açık değil.", Light.Red);
                Idle(60); return;
            }
            SetValsavanPos("ValsavanPos'a ulaşılamıyor: " + ex.Message, Light.Red);
            Idle(15);
        }

        /// <summary>Cihaz seçilmediyse ve panelde TEK kablolu cihaz varsa ona bağlanır.</summary>
        private bool AutoSelectDevice(CancellationToken token)
        {
            List<WiredDevice> devices;
            try { devices = _api.DevicesAsync(token).GetAwaiter().GetResult(); }
            catch (ApiException ex) { HandleApiError(ex); return false; }

            // With exactly one device it is selected and the queue drained, so the Disconnect that
            // SelectDevice queued runs before EnsureDevice connects.
            if (devices.Count == 1)
            {
                Log.Write("Panelde tek kablolu cihaz tanımlı; otomatik seçildi.");
                SelectDevice(devices[0]);
                Drain();
                return true;
            }
            // Zero devices and several devices get different messages; both return false and Step
            // waits 15 seconds.
            SetDevice(devices.Count == 0
                ? "Panelde bu şubeye tanımlı kablolu cihaz yok (POS Entegrasyonu → Ingenico → Bağlantı tipi: Kablolu)."
                : string.Format("Panelde {0} kablolu cihaz var; 'Cihaz seç' ile bu bilgisayara bağlı olanı seçin.", devices.Count), Light.Red);
            return false;
        }

        private bool EnsureDevice(bool expectSerial)
        {
            // Returns at once while paired; only an unpaired session attempts a connection.
            if (Session.Paired) return true;
            var plan = CurrentPlan();
            // A TCP plan without an IP cannot connect, so Connect is not called.
            if (plan.Tcp && plan.Ip.Length == 0)
            {
                SetDevice("Cihazın IP adresi tanımlı değil (ValsavanPos panelinde cihaz ayarı).", Light.Red);
                return false;
            }
            SetDevice(string.Format("Bağlanıyor: {0}{1}…", plan, OverrideNote()), Light.Yellow);
            // A non-zero code means failure and Session.LastError explains it. The last found COM
            // port is passed in so it can be tried again.
            var code = Session.Connect(plan, expectSerial ? Settings.DeviceSerial : string.Empty, Settings.LastComPort);
            if (code != 0) { SetDevice(Session.LastError, Light.Red); return false; }
            // A newly found USB COM port is saved for later connects.
            if (Session.FoundComPort.Length > 0 && Session.FoundComPort != Settings.LastComPort)
            {
                Settings.LastComPort = Session.FoundComPort;
                Settings.Save();
            }
            // Counts as a fresh echo, so KeepAlive does not ping right after connecting.
            _lastEcho = DateTime.UtcNow;
            var id = Session.Identity;
            SetDevice("Bağlı — " + id.Brand + " " + id.Model + " " + id.Serial + " (" +
                      (Session.FoundComPort.Length > 0 ? "USB " + Session.FoundComPort : plan.ToString()) + ")" + OverrideNote(), null);
            // Checked on each new connection, so the warning repeats after every reconnect.
            WarnHash(id.HashExpireDate);
            return true;
        }

        private void KeepAlive()
        {
            // At most one echo per 30 seconds; a failed echo drops the connection so the next step
            // reconnects.
            if ((DateTime.UtcNow - _lastEcho).TotalSeconds < 30) return;
            _lastEcho = DateTime.UtcNow;
            var code = Session.Device.Echo(out _);
            if (code != 0)
            {
                Log.Write("Cihaz yanıt vermiyor: " + Session.Device.Describe(code));
                Session.Disconnect();
                SetDevice("Cihaz yanıt vermiyor — yeniden bağlanılıyor.", Light.Red);
            }
        }

        private string OverrideNote() => Settings.Override != null && Settings.Override.Enabled ? " — teknik ekrandaki geçici ayar" : string.Empty;

        /// <summary>
        /// An enabled override wins over the panel settings. Any connection value other than "usb"
        /// is treated as TCP; the panel plan carries a COM port only for USB, while the override
        /// passes its own as it is.
        /// </summary>
        public ConnectionPlan CurrentPlan()
        {
            var ov = Settings.Override;
            if (ov != null && ov.Enabled)
                return new ConnectionPlan
                {
                    Tcp = ov.Connection != "usb",
                    Ip = ov.Ip, Port = ov.Port, ComPort = ov.ComPort, BaudRate = ov.BaudRate,
                };
            return new ConnectionPlan
            {
                Tcp = Settings.DeviceConnection != "usb",
                Ip = Settings.DeviceIp,
                Port = Settings.DevicePort,
                ComPort = Settings.DeviceConnection == "usb" ? Settings.DeviceComPort : string.Empty,
                BaudRate = Settings.DeviceBaudRate,
            };
        }

        /// <summary>Panelde yapılan bağlantı ayarı değişikliği kuruluma da gelsin.</summary>
        private void UpdateDevice(WiredDevice device)
        {
            // Without a device or with an empty serial the stored settings are kept.
            if (device == null || device.Serial.Length == 0) return;
            // A port or baud rate of zero or less is read as the default, as SelectDevice does.
            var port = device.Port > 0 ? device.Port : 7500;
            // Only connection, IP, port and COM port are compared; a change in baud rate alone
            // does not count.
            if (device.Connection == Settings.DeviceConnection && device.Ip == Settings.DeviceIp &&
                port == Settings.DevicePort && device.ComPort == Settings.DeviceComPort)
                return;
            Log.Write(string.Format("Panelde bağlantı ayarı değişti: {0} {1}:{2} {3}.",
                device.Connection, device.Ip, port, device.ComPort));
            Settings.DeviceConnection = device.Connection;
            Settings.DeviceComPort = device.ComPort;
            Settings.DeviceIp = device.Ip;
            Settings.DevicePort = port;
            Settings.DeviceBaudRate = device.BaudRate > 0 ? device.BaudRate : 115200;
            ClearOverride("panelde bağlantı değişti");
            Settings.Save();
            // Called on the worker thread, so the connection is dropped directly instead of
            // through the queue.
            Session.Disconnect();
        }

        /// <summary>
        /// An unparsable date gives no warning. At 30 days or less the user is notified; past dates
        /// also match but show 0 days, so 12 days left shows 12 and expiry 3 days ago shows 0.
        /// </summary>
        private void WarnHash(string yyyymmdd)
        {
            DateTime expire;
            if (DateTime.TryParseExact(yyyymmdd, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out expire))
            {
                var days = (expire - DateTime.Today).TotalDays;
                if (days <= 30)
                    Notify?.Invoke("Hash süresi", string.Format("Programın cihazdaki izni {0:dd.MM.yyyy} tarihinde bitiyor ({1} gün). ValsavanPos'a haber verin.", expire, Math.Max(0, (int)days)), true);
            }
        }

        /// <summary>
        /// Builds the state sent with each poll; the top-level serial falls back to the selected
        /// device's serial before any device has reported its identity.
        /// </summary>
        private JObject StateJson()
        {
            var id = Session.Identity;
            var t = Session.Tables;
            return new JObject
            {
                ["serial"] = id.Serial.Length > 0 ? id.Serial : Settings.DeviceSerial,
                ["agent"] = new JObject
                {
                    ["name"] = "QuariRel", ["version"] = Version,
                    ["machine"] = Environment.MachineName, ["windowsUser"] = Environment.UserName,
                },
                ["device"] = new JObject
                {
                    ["paired"] = Session.Paired,
                    ["brand"] = id.Brand, ["model"] = id.Model, ["serial"] = id.Serial,
                    ["version"] = id.Version, ["hashExpireDate"] = id.HashExpireDate,
                    ["connection"] = Session.Plan?.ToString() ?? string.Empty,
                    ["comPort"] = Session.FoundComPort, ["zNo"] = t.ZNo,
                    ["taxRates"] = new JArray(t.AvailableRates()),
                    ["departments"] = new JArray(t.Departments.Select(d => new JObject
                    {
                        ["index"] = d.Index, ["name"] = d.Name, ["taxRate"] = t.RateOf(d), ["mealVoucher"] = d.MealVoucher,
                    })),
                    ["bankApps"] = new JArray(Session.BankApps.Select(a => new JObject { ["name"] = a.Name, ["bkmId"] = a.BkmId })),
                    ["mealApps"] = new JArray(Session.MealApps.Select(a => new JObject { ["name"] = a.Name, ["bkmId"] = a.BkmId })),
                    ["lastError"] = Session.LastError,
                },
            };
        }

        // ------------------------------------------------------------------ IRunnerHost

        void IRunnerHost.Status(string message) => SetActivity(message, Light.Yellow);
        void IRunnerHost.Log(string message) => Log.Write("[fiş] " + message);

        /// <summary>
        /// True when the full time passed, false when the token was cancelled or its source already
        /// disposed.
        /// </summary>
        bool IRunnerHost.Wait(int milliseconds, CancellationToken token)
        {
            try { return !token.WaitHandle.WaitOne(milliseconds); }   // false dönerse iptal
            catch (ObjectDisposedException) { return false; }
        }

        // ------------------------------------------------------------------ durum ve kuyruk

        private void SetValsavanPos(string text, Light? light) => Update(s => s.ValsavanPos = text, light);
        private void SetDevice(string text, Light? light) => Update(s => s.Device = text, light);
        private void SetActivity(string text, Light? light) => Update(s => s.Activity = text, light);

        /// <summary>
        /// An explicit light always wins; a null light only turns red into green when paired and
        /// logged in with a valid login. The event is raised after the lock is released, with a
        /// copy.
        /// </summary>
        private void Update(Action<AgentStatus> change, Light? light)
        {
            AgentStatus copy;
            lock (_statusLock)
            {
                change(_status);
                if (light.HasValue) _status.Light = light.Value;
                else if (Session.Paired && Settings.HasLogin && !_loginInvalid && _status.Light == Light.Red)
                    _status.Light = Light.Green;
                copy = _status.Copy();
            }
            StatusChanged?.Invoke(copy);
        }

        /// <summary>
        /// Runs all queued actions without blocking; null wake markers are skipped.
        /// </summary>
        private void Drain()
        {
            Action action;
            while (_queue.TryTake(out action)) action?.Invoke();
        }

        /// <summary>Bekleme sırasında kuyruk işlenir; böylece ayar ekranı ve yeniden bağlantı hemen cevap alır.</summary>
        private void Idle(int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until && !_stop.IsCancellationRequested)
            {
                var wait = (int)Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds);
                Action action;
                if (_queue.TryTake(out action, Math.Min(wait, 1000), _stop.Token))
                {
                    if (action == null) return;
                    action();
                }
            }
        }

        /// <summary>
        /// A null action makes a running Idle return early.
        /// </summary>
        private void Wake() => _queue.Add(null);

        private ValsavanPosApi NewApi() => new ValsavanPosApi(Settings.ApiBaseUrl, "Windows · QuariRel v" + Version);

        /// <summary>
        /// Cancels first so the loop and any wait end, then gives the thread three seconds before
        /// the client is disposed.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            try { _thread?.Join(3000); } catch { }
            _api?.Dispose();
        }
    }
}
