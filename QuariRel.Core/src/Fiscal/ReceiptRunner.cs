using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuariRel.Core.Jobs;
using QuariRel.Core.Storage;

namespace QuariRel.Core.Fiscal
{
    /// Drives one fiscal job against the device. Every step is verified against the ticket read back
    /// from the device, and a timeout is never treated as success.
    public sealed class ReceiptRunner
    {
        public const int WholeTicket = 65535;

        private readonly IFiscalDevice _device;
        private readonly IJobJournal _journal;
        private readonly IRunnerHost _host;
        private readonly RunnerOptions _options;
        private readonly DeviceTables _tables;
        private readonly Func<string> _deviceSerial;

        /// <summary>
        /// How many unreachable reads in a row end the payment poll below.
        /// </summary>
        private const int UnreachableGiveUpPolls = 10; // ~30 s of failed polls => the link really is gone

        public ReceiptRunner(IFiscalDevice device, IJobJournal journal, IRunnerHost host,
                             RunnerOptions options, DeviceTables tables, Func<string> deviceSerial)
        {
            _device = device;
            _journal = journal;
            _host = host;
            _options = options;
            _tables = tables;
            _deviceSerial = deviceSerial;
        }

        public JobResult Execute(FiscalJob job, CancellationToken token)
        {
            // The job is checked against the serial of the device now connected, before any
            // command is sent. A mismatch fails the job without touching the device.
            var validationError = JobPlanner.Validate(job, _deviceSerial());
            if (validationError != null) return JobResult.Fail(job.JobId, 0, validationError, JobOutcome.Failed);

            // A cancel job needs no tables and no plan; it only voids whatever ticket is open.
            if (job.Kind == "cancel") return CancelOpenTicket(job.JobId, token);

            var echo = _device.Echo(out var info);
            if (echo != 0) return DeviceUnavailable(job.JobId, echo);

            // The tables are cached per Z number and read again only after the Z number changes.
            // Planning depends on the device's current tax rates and departments.
            var tablesError = EnsureTables(info.ZNo);
            if (tablesError != 0)
                return JobResult.Fail(job.JobId, tablesError,
                    "Cihazın KDV / departman tablosu okunamadı: " + _device.Describe(tablesError),
                    JobOutcome.Interrupted);

            var plan = JobPlanner.Plan(job, _tables, out var planError);
            if (plan == null) return JobResult.Fail(job.JobId, 0, planError, JobOutcome.Failed);

            // A ticket left open on the device by something else must not collect this job's items.
            if (info.OpenHandle != 0)
            {
                // A null result means the foreign ticket was cancelled and the job may go on. Any
                // other result stops the job, with this job's id put on it.
                var foreign = CleanForeignTicket(info.OpenHandle, token);
                if (foreign != null) { foreign.JobId = job.JobId; return foreign; }
            }

            var run = new Run { Job = job, Plan = plan, Token = token };
            run.Progress = new JobProgress
            {
                JobId = job.JobId, JobJson = job.RawJson,
                Step = "baslatiliyor", StartedUtc = DateTime.UtcNow
            };
            // The journal entry is saved before Start, so a crash during Start still leaves a
            // record that Resume can act on.
            _journal.Save(run.Progress);

            var firstStart = StartTicket(run);
            // The device reported an already open ticket: clean it up and start once more.
            if (firstStart == Step.Ok && !run.Fresh)
            {
                var stale = CleanForeignTicket(run.Handle, token);
                // The journal was saved for this job before Start, so it is cleared when the job
                // stops here; otherwise Resume would take over the ticket that was not cancelled.
                if (stale != null) { _journal.Clear(); stale.JobId = job.JobId; return stale; }
                firstStart = StartTicket(run);
                // A second "already open" means the cancel did not take effect. This ticket is
                // aborted rather than looping.
                if (firstStart == Step.Ok && !run.Fresh)
                    return Abort(run, "Cihazdaki açık fiş kapatılamadı; cihazı kontrol edin.");
            }
            if (firstStart != Step.Ok)
                return Finish(run, firstStart, "Fiş başlatılamadı");

            return Continue(run);
        }

        /// <summary>
        /// These codes, together with the reconnect codes, count as the link being gone. Only
        /// ExecPayment's give-up counter uses them.
        /// </summary>
        private static bool IsUnreachable(uint code)
            => FiscalCodes.NeedsReconnect(code) || code == FiscalCodes.DllTimeout || code == FiscalCodes.DllAckNotReceived || code == FiscalCodes.DllDataRecvError;

        /// Asks the device for an open ticket. A freshly started one is closed again right away, so
        /// handle 0 means that no ticket was open.
        private uint ProbeOpenTicket(out ulong handle)
        {
            var result = _device.Start(out handle);
            // AlreadyDone with a nonzero handle means a ticket was already open on the device;
            // that handle is reported as the open ticket.
            if (result == FiscalCodes.AlreadyDone && handle != 0) return 0;
            if (result == 0)
            {
                // Start succeeded, so the probe itself opened a new ticket. It is closed again at
                // once and reported as handle 0, meaning nothing was open before.
                _device.Close(handle, out _, out _, out _);
                handle = 0;
                return 0;
            }
            // Any other result leaves no usable handle; the caller gets the device code and treats
            // it as the device being unreachable.
            handle = 0;
            return result;
        }

        /// Continues a job from the journal after the program was restarted.
        public JobResult Resume(JobProgress progress, CancellationToken token)
        {
            FiscalJob job;
            try
            {
                job = FiscalJob.Parse(progress.JobJson);
            }
            catch (Exception ex)
            {
                _journal.Clear();
                return JobResult.Fail(progress.JobId, 0, "Yarım kalan iş okunamadı: " + ex.Message, JobOutcome.Failed);
            }

            var echo = _device.Echo(out var info);
            if (echo != 0) return DeviceUnavailable(job.JobId, echo);

            // The journalled handle seeds the run, but the handle the probe finds on the device is
            // used in its place.
            var run = new Run { Job = job, Progress = progress, Handle = progress.Handle, Token = token };
            var probe = ProbeOpenTicket(out var open);
            if (probe != 0) return DeviceUnavailable(job.JobId, probe);

            // No open ticket on the device means this job's ticket either closed or was never
            // kept. The last journalled step decides which.
            if (open == 0)
            {
                _journal.Clear();
                // Once MF printed, the ticket is fiscally complete. The receipt numbers shown come
                // from the progress saved before the restart.
                if (progress.Step == "mf-basildi" || progress.Step == "kapatiliyor")
                    return new JobResult
                    {
                        JobId = job.JobId, Outcome = JobOutcome.Done,
                        Message = "Fiş tamamlanmış (program yeniden açıldı).",
                        Notes = { "Fiş numaraları, program kapanmadan önce okunan son değerlerdir." }
                    };
                // Payment may have been taken, but whether the ticket printed is unknown. The
                // cashier has to decide, so this is never reported as a plain failure.
                if (progress.Step == "odemeler" || progress.Step == "toplamlar" || progress.Step == "mf-oncesi")
                    return JobResult.Fail(job.JobId, 0,
                        $"Ödeme alındıktan sonra cihazla bağlantı koptu ve cihazda açık fiş yok. Cihazdaki son fişi kontrol edin (Z {info.ZNo}, son fiş {info.FNo}): " +
                        "basıldıysa SelneNo'ta ödendi olarak kapatın; basılmadıysa ödemeyi iade edip yeniden gönderin.",
                        JobOutcome.NeedsAttention);
                return JobResult.Fail(job.JobId, 0,
                    "Yarım kalan fiş cihazda bulunamadı; fiş basılmadı, yeniden gönderilebilir.", JobOutcome.Failed);
            }

            run.Handle = open;
            // The tables must match the current Z before the plan is rebuilt. On failure the run
            // is Interrupted, so the journal is kept for another resume.
            if (EnsureTables(info.ZNo) != 0)
                return Finish(run, Step.Interrupted, "KDV tablosu okunamadı");

            run.Plan = JobPlanner.Plan(job, _tables, out var planError);
            if (run.Plan == null) return Abort(run, planError);

            run.Kind = KindOf(job);
            run.Notes.Add("Program yeniden açıldı; fiş kaldığı yerden sürdürüldü.");
            return Continue(run);
        }

        // ----------------------------------------------------------------- fresh start

        private Step StartTicket(Run run)
        {
            var result = _device.Start(out var handle);
            // AlreadyDone with a handle is taken as an already open ticket; Fresh stays false so
            // that the caller checks it.
            if (result == 0 || result == FiscalCodes.AlreadyDone)
            {
                run.Handle = handle;
                run.Fresh = result == 0;
            }
            else if (FiscalCodes.IsUncertain(result))
            {
                // A blind "open" is never retried: the ticket may already be open (a response lost
                // in transit). Ask what the device actually thinks before doing anything else.
                if (_device.GetCurrentHandle(out ulong known) == 0 && known != 0)
                    run.Handle = known;
                else
                {
                    run.LastCode = result;
                    return Step.Failed;
                }
            }
            else
            {
                run.LastCode = result;
                return Step.Failed;
            }

            // The handle is journalled before any item goes out, so a resume can find the ticket
            // under it.
            run.Progress.Handle = run.Handle;
            run.Progress.Step = "baslatildi";
            _journal.Save(run.Progress);
            // SetOptions is sent only after the handle is settled and journalled.
            _device.SetOptions(run.Handle);
            run.Kind = KindOf(run.Job);
            return Step.Ok;
        }

        // --------------------------------------------------------------- ticket steps

        private JobResult Continue(Run run)
        {
            var job = run.Job;

            // A ticket that was just opened is known to be empty, so it is not read back. A
            // resumed or already open ticket is read, so the steps below skip what the device
            // already holds.
            if (run.Fresh)
                run.Ticket = new DeviceTicket();
            else if (!Refresh(run))
                return Finish(run, Step.Interrupted, "Fiş durumu okunamadı");

            // Plain sales batch their leading items. A failure falls through to the one-by-one path
            // below, which resumes at the item count read back from the device.
            var batched = SendBatched(run);
            if (batched != Step.Ok) return Finish(run, batched, "Ürünler");

            if (!run.Ticket.HeaderPrinted)
            {
                // An invoice gets its invoice data before the header.
                if (job.Invoice)
                {
                    var invoiceStep = SetInvoice(run);
                    if (invoiceStep == Step.Interrupted) return Finish(run, invoiceStep, "Fatura bilgisi");
                    if (invoiceStep != Step.Ok) return Abort(run, "Fatura bilgisi cihaza gönderilemedi: " + _device.Describe(run.LastCode));
                }

                _host.Status("Fiş başlığı basılıyor…");
                var headerStep = Exec(run, "Başlık", () => _device.TicketHeader(run.Handle, run.Kind), t => t.HeaderPrinted, allowAlready: true);
                if (headerStep == Step.Interrupted) return Finish(run, headerStep, "Başlık");
                if (headerStep != Step.Ok) return Abort(run, "Fiş başlığı basılamadı: " + _device.Describe(run.LastCode));
                Save(run, "baslik");
                // Marks the header bit locally, so the in-memory ticket agrees with the device
                // without another read.
                run.Ticket.TransactionFlags |= DeviceTicket.FlagHeaderPrinted;
                // The header is in: the items may still go out batched behind it.
                batched = SendBatched(run);
                if (batched != Step.Ok) return Finish(run, batched, "Ürünler");
            }

            // Items: resume at what the device actually counted, one command at a time.
            for (int i = run.Ticket.ItemCount; i < run.Plan.Items.Count; i++)
            {
                int index = i;
                var item = run.Plan.Items[index];
                _host.Status($"Ürün {index + 1}/{run.Plan.Items.Count}: {item.Name}");
                var step = Exec(run, $"Ürün {index + 1}", () =>
                {
                    var r = _device.ItemSale(run.Handle, item, out var t);
                    if (r == 0 && t != null) run.Ticket = t;
                    return r;
                }, t => t.ItemCount > index);
                if (step != Step.Ok)
                {
                    if (step == Step.Interrupted) return Finish(run, step, "Ürün");
                    // ReceiptLimitExceeded is treated as the legal limit for a receipt; the message
                    // tells the user to resend as an invoice.
                    if (run.LastCode == FiscalCodes.ReceiptLimitExceeded)
                        return Abort(run, "Yasal fiş limiti aşıldı; cari seçilip fatura olarak gönderilmeli.");
                    return Abort(run, $"{item.Name} cihaza gönderilemedi: {_device.Describe(run.LastCode)}");
                }

                // Discounts is indexed like Items, and a value of 0 means no discount. A
                // discounted item also stops SendBatched, so the item and its discount go out
                // together here.
                long discount = run.Plan.Discounts[index];
                if (discount > 0)
                {
                    var dStep = Exec(run, "İndirim", () =>
                    {
                        var r = _device.ItemDiscount(run.Handle, index, (uint)discount, "İndirim", out var t);
                        if (r == 0 && t != null) run.Ticket = t;
                        return r;
                    }, null);
                    if (dStep == Step.Interrupted) return Finish(run, dStep, "İndirim");
                    if (dStep != Step.Ok) return Abort(run, "İndirim uygulanamadı: " + _device.Describe(run.LastCode));
                }
                run.Progress.ItemsSent = index + 1;
                Save(run, "urunler");
            }

            // Whole-ticket discount.
            var expectedBeforeReceiptDiscount = (uint)(run.Plan.Total + run.Plan.ReceiptDiscount);
            // Read the ticket back unless it already holds all planned items and an expected total.
            if ((run.Ticket == null || run.Ticket.ItemCount != run.Plan.Items.Count ||
                 (run.Ticket.TotalAmount != (uint)run.Plan.Total && run.Ticket.TotalAmount != expectedBeforeReceiptDiscount))
                && !Refresh(run))
                return Finish(run, Step.Interrupted, "Fiş durumu okunamadı");

            // The discount goes out only if nothing has been paid and the device still shows the
            // total before the discount. A resumed ticket that already has the discount is not
            // discounted twice.
            if (run.Plan.ReceiptDiscount > 0 && run.Ticket.TotalPayment == 0 &&
                run.Ticket.TotalAmount == expectedBeforeReceiptDiscount)
            {
                _host.Status("Fiş indirimi uygulanıyor…");
                var rStep = Exec(run, "Fiş indirimi", () =>
                {
                    var r = _device.ItemDiscount(run.Handle, WholeTicket, (uint)run.Plan.ReceiptDiscount, "İNDİRİM", out var t);
                    if (r == 0 && t != null) run.Ticket = t;
                    return r;
                }, t => t.TotalAmount == (uint)run.Plan.Total);
                if (rStep == Step.Interrupted) return Finish(run, rStep, "Fiş indirimi");
                if (rStep != Step.Ok) return Abort(run, "Fiş indirimi uygulanamadı: " + _device.Describe(run.LastCode));
                Save(run, "indirim");
            }

            // Device and SelneNo must agree on the total before a single payment command goes out.
            if (run.Ticket.TotalAmount != (uint)run.Plan.Total && run.Ticket.TotalPayment == 0)
                return Abort(run,
                    $"Cihazdaki toplam ({JobPlanner.Money(run.Ticket.TotalAmount)}) SelneNo toplamından ({JobPlanner.Money(run.Plan.Total)}) farklı.");

            // Payments are taken only until the totals are printed.
            if (!run.Ticket.TotalsPrinted)
            {
                // A resume that died between payments comes back here with some payments already booked.
                var payFail = Pay(run);
                if (payFail != null) return payFail;
            }

            return PrintAndClose(run);
        }

        private JobResult Pay(Run run)
        {
            var job = run.Job;
            // The loop starts at the number of payments the device has booked. A resumed ticket
            // skips the payments already taken in order, so job payments must keep their order.
            for (int i = run.Ticket.Payments.Count; i < job.Payments.Count; i++)
            {
                if (run.Ticket.Remaining == 0) break;
                var planned = job.Payments[i];
                // Card and meal payments are capped at the remaining amount. Cash goes out in
                // full, since the device can give change.
                uint amount = planned.Kind == PaymentKind.Cash
                    ? (uint)planned.Amount
                    : (uint)Math.Min(planned.Amount, (long)run.Ticket.Remaining);

                var request = new DevicePayment { Amount = amount, Label = planned.Label, DeviceType = planned.DeviceType };
                switch (planned.Kind)
                {
                    case PaymentKind.Cash:
                        request.Kind = DevicePaymentKind.Cash;
                        break;
                    case PaymentKind.Card:
                        request.Kind = DevicePaymentKind.BankCard;
                        request.AppId = _options.CardBankBkmId;
                        request.Subtype = _options.CardSubtype;
                        break;
                    case PaymentKind.Meal:
                        request.Kind = DevicePaymentKind.MealVoucher;
                        var app = FindMealApp(planned, out var mealError);
                        if (app == null) return Abort(run, mealError);
                        request.AppId = app.AppId;
                        break;
                    default:
                        request.Kind = DevicePaymentKind.Other;
                        break;
                }

                uint paidBefore = run.Ticket.TotalPayment;
                int paymentsBefore = run.Ticket.Payments.Count;
                _host.Status(PaymentStatus(planned, amount));

                var step = ExecPayment(run, request, paidBefore, paymentsBefore);
                if (step == Step.Interrupted) return Finish(run, step, "Ödeme");
                if (step == Step.Failed)
                {
                    // An unsuccessful payment shows the device's own payment error text when it has
                    // one. A meal voucher payment error is treated as the meal card limit being
                    // exceeded.
                    string reason = run.LastCode == FiscalCodes.PaymentNotSuccessful || run.LastCode == FiscalCodes.PaymentNotSuccessfulWithMessage
                        ? "Ödeme alınamadı" + ((run.Ticket?.LastPaymentError.Length ?? 0) > 0 ? ": " + run.Ticket.LastPaymentError : ".")
                        : run.LastCode == FiscalCodes.MealVoucherPayment
                            ? "Yemek kartıyla ödenebilecek tutar aşıldı (departman yemek çekine açık değil)."
                            : "Ödeme alınamadı: " + _device.Describe(run.LastCode);
                    return Abort(run, reason);
                }
                run.Progress.PaymentsDone = run.Ticket.Payments.Count;
                Save(run, "odemeler");
            }

            // The loop may stop before the ticket is fully paid. The ticket is read again before a
            // shortfall is declared.
            if (run.Ticket.Remaining > 0 && !Refresh(run)) return Finish(run, Step.Interrupted, "Fiş durumu okunamadı");
            if (run.Ticket.Remaining > 0)
                return Abort(run, $"Ödeme eksik: {JobPlanner.Money(run.Ticket.Remaining)} kaldı.");
            return null;
        }

        private JobResult PrintAndClose(Run run)
        {
            // Totals + payments end the payment phase.
            if (!run.Ticket.TotalsPrinted)
            {
                _host.Status("Toplamlar basılıyor…");
                var step = Exec(run, "Toplamlar", () => _device.PrintTotalsAndPayments(run.Handle), t => t.TotalsPrinted, allowAlready: true);
                if (step == Step.Interrupted) return Finish(run, step, "Toplamlar");
                if (step != Step.Ok) return Abort(run, "Toplamlar basılamadı: " + _device.Describe(run.LastCode));
                Save(run, "toplamlar");
            }

            // The before-MF step is a boundary. After it, CancelTicket refuses to void the ticket,
            // and Resume treats a ticket that is gone as possibly printed.
            if (!run.Ticket.BeforeMfPrinted)
            {
                var step = Exec(run, "Fiş sonu", () => _device.PrintBeforeMF(run.Handle), t => t.BeforeMfPrinted, allowAlready: true);
                if (step == Step.Interrupted) return Finish(run, step, "Fiş sonu");
                if (step != Step.Ok) return Abort(run, "Fiş sonu basılamadı: " + _device.Describe(run.LastCode));
                Save(run, "mf-oncesi");
            }

            // Footer lines go in before the fiscal part is printed; a failure only leaves a note.
            if (!run.Ticket.MfPrinted && run.Job.Footer.Count > 0)
            {
                // At most the first 10 footer lines are sent. A footer failure is only noted and
                // does not stop the receipt.
                var lines = run.Job.Footer.Take(10).ToList();
                var addResult = _device.PrintUserMessages(run.Handle, lines, out _);
                if (addResult != 0) run.Notes.Add("Fiş altı notu basılamadı: " + _device.Describe(addResult));
            }

            // A ticket paid by bank or meal card is given the longer print timeout.
            if (!run.Ticket.MfPrinted)
            {
                _host.Status("Mali bölüm basılıyor…");
                bool cardPayment = run.Job.Payments.Any(p => p.Kind == PaymentKind.Card || p.Kind == PaymentKind.Meal);
                int mfTimeout = cardPayment ? _options.PrintMfCardTimeoutMs : _options.PrintMfTimeoutMs;
                // mustFinish: paper out and busy are waited out without a time limit, because
                // after payment the fiscal part has to print.
                var step = Exec(run, "Mali bölüm", () => _device.PrintMF(run.Handle, mfTimeout), t => t.MfPrinted, allowAlready: true, mustFinish: true);
                // After payment the ticket is never cancelled automatically. A failure needs the
                // cashier or a resume.
                if (step != Step.Ok)
                    return Finish(run, step == Step.Interrupted ? Step.Interrupted : Step.Failed,
                        "Mali bölüm", JobOutcome.NeedsAttention);
                Save(run, "mf-basildi");
            }

            // The result is built from the last in-memory ticket before the ticket is closed.
            var result = BuildResult(run, JobOutcome.Done, "Fiş basıldı.");
            // "kapatiliyor" is saved before Close, so a restart during Close reports the job as
            // done instead of printing it again.
            Save(run, "kapatiliyor");
            var close = _device.Close(run.Handle, out int z, out int f, out int ej);
            // NoHandle and InvalidHandle after Close are not added as notes; the ticket already
            // printed.
            if (close == 0) { if (z > 0) result.ZNo = z; if (f > 0) result.FNo = f; if (ej > 0) result.EJNo = ej; }
            else if (close != FiscalCodes.NoHandle && close != FiscalCodes.InvalidHandle)
                result.Notes.Add("Fiş kapatma yanıtı: " + _device.Describe(close));

            _journal.Clear();
            _host.Status("Fiş basıldı.");
            return result;
        }

        private Step SetInvoice(Run run)
        {
            var job = run.Job;
            var invoice = new InvoiceInfo
            {
                Source = JobPlanner.InvoiceSource(job.InvoiceType) ?? 0,
                Number = job.InvoiceNo,
                Date = (job.InvoiceDate ?? DateTime.Today).Date,
                TaxNo = job.Customer?.TaxNo ?? string.Empty
            };
            _host.Status("Fatura bilgisi gönderiliyor…");
            return Exec(run, "Fatura bilgisi", () => _device.SetInvoice(run.Handle, invoice, out _), null, allowAlready: true);
        }

        // --------------------------------------------------------- command + response loops

        /// One device command, driven to a verified outcome: paper-out and busy results are waited
        /// out, a restarted device is dialled again, and an uncertain result is checked against the
        /// ticket read back before the command is repeated.
        private Step Exec(Run run, string what, Func<uint> command, Func<DeviceTicket, bool> applied,
                          bool allowAlready = false, bool mustFinish = false)
        {
            var busyUntil = DateTime.UtcNow.AddSeconds(_options.BusyRetrySeconds);
            var paperUntil = DateTime.UtcNow.AddSeconds(_options.PaperWaitSeconds);
            bool paperNoted = false;

            for (;;)
            {
                var r = command();
                run.LastCode = r;

                // AlreadyDone and TicketHeaderAlreadyPrinted count as success only for idempotent
                // steps such as header, totals and MF. In those steps a repeat that says the step was
                // already done means it was applied.
                if (r == 0 || (allowAlready && (r == FiscalCodes.AlreadyDone || r == FiscalCodes.TicketHeaderAlreadyPrinted)))
                    return Step.Ok;

                _host.Log($"{what}: {r} {_device.Describe(r)}");

                // Paper out: the step waits in 3 s steps until paperUntil, with no time limit when
                // mustFinish is set, and the note is added once per command.
                if (r == FiscalCodes.NoPaper)
                {
                    if (!paperNoted) { run.Notes.Add("Kağıt bitti; kağıt takıldıktan sonra fiş devam etti."); paperNoted = true; }
                    _host.Status("Kağıt bitti — cihaza kağıt takın.");
                    if (!mustFinish && DateTime.UtcNow > paperUntil) return Step.Failed;
                    if (!_host.Wait(3000, run.Token)) return Step.Interrupted;
                    // The command may have gone through before the paper ran out.
                    if (applied != null && Refresh(run) && applied(run.Ticket)) return Step.Ok;
                    continue;
                }

                // The device is busy: the step waits in 2 s steps, and the busy window does not apply
                // when mustFinish is set.
                if (r == FiscalCodes.DllBusy)
                {
                    _host.Status("Cihaz meşgul (menüde olabilir) — ana ekrana dönün.");
                    if (DateTime.UtcNow > busyUntil && !mustFinish) return Step.Failed;
                    if (!_host.Wait(2000, run.Token)) return Step.Interrupted;
                    continue;
                }

                // An invalid handle means the device lost its connection state. The new handle
                // is journalled before anything else, so a restart resumes under the right handle.
                if (r == FiscalCodes.InvalidHandle)
                {
                    // The device lost the connection state: start again and carry on with the handle
                    // it hands back.
                    uint start = _device.Start(out ulong restarted);
                    if ((start == 0 || start == FiscalCodes.AlreadyDone) && restarted != 0)
                    {
                        run.Handle = restarted;
                        run.Progress.Handle = restarted;
                        _journal.Save(run.Progress);
                        run.Notes.Add("Cihaz yeniden başladı; fiş yeni numarayla sürdürüldü.");
                        // Without a readable ticket the command may have run: it is not sent again.
                        if (applied != null && !Refresh(run)) return Step.Interrupted;
                        if (applied != null && applied(run.Ticket)) return Step.Ok;
                        continue;
                    }
                    run.LastCode = start;
                    // An uncertain Start result leaves the ticket state unknown, so it is reported
                    // as Interrupted and kept for resume, not failed and cancelled.
                    if (!FiscalCodes.IsUncertain(start)) return Step.Failed;
                    return Step.Interrupted;
                }

                // An uncertain result means the command may or may not have run. The ticket must
                // be read back before a repeat, so the same item or discount is not applied twice.
                if (FiscalCodes.IsUncertain(r))
                {
                    if (!WaitForTicket(run)) return Step.Interrupted;
                    if (applied != null && applied(run.Ticket)) return Step.Ok;   // it did run
                    // Without a predicate the outcome cannot be checked. Resending could apply the
                    // command twice, so the loop stops and the step fails.
                    if (applied == null) break;                                    // cannot verify
                    // Not applied with the link alive: retry this one command.
                    continue;
                }

                // A code that needs a reconnect ends the step as Interrupted, which keeps the
                // journal for resume. Any other code is a plain failure.
                if (FiscalCodes.NeedsReconnect(r)) return Step.Interrupted;
                return Step.Failed;
            }
            return Step.Failed;
        }

        /// A payment, judged by the ticket: an uncertain result is confirmed by polling the ticket
        /// instead of sending the payment again.
        private Step ExecPayment(Run run, DevicePayment request, uint paidBefore, int paymentsBefore)
        {
            var until = DateTime.UtcNow.AddSeconds(_options.BusyRetrySeconds);
            for (;;)
            {
                // Payments have their own loop, not Exec. A repeated payment command could charge
                // a card twice, so success is judged by the ticket's payment count or paid total.
                uint r = _device.Payment(run.Handle, request, out var echoed);
                run.LastCode = r;

                if (r == 0)
                {
                    // Judge the returned ticket first; read the ticket only when it shows no new payment.
                    if (echoed != null && (echoed.Payments.Count > paymentsBefore || echoed.TotalPayment > paidBefore))
                    { run.Ticket = echoed; return Step.Ok; }
                    // The device returned 0 but its ticket showed no new payment. The ticket is
                    // read again, and Ok is returned when that read succeeds, even if it shows no
                    // change.
                    if (!Refresh(run)) return Step.Interrupted;
                    return Step.Ok;
                }

                _host.Log($"Ödeme: {r} {_device.Describe(r)}");
                // While the device is busy, the payment is resent only inside the BusyRetrySeconds
                // window. After the window, DllBusy falls through to the checks below.
                if (r == FiscalCodes.DllBusy && DateTime.UtcNow < until)
                {
                    _host.Status("Cihaz meşgul — ana ekrana dönün.");
                    if (!_host.Wait(2000, run.Token)) return Step.Interrupted;
                    continue;
                }

                // Re-dial and ask the device what it actually did.
                if (r == FiscalCodes.InvalidHandle)
                {
                    uint start = _device.Start(out ulong restarted);
                    if ((start != 0 && start != FiscalCodes.AlreadyDone) || restarted == 0)
                    {
                        run.LastCode = start;
                        return Step.Interrupted;
                    }
                    run.Handle = restarted;
                    run.Progress.Handle = restarted;
                    _journal.Save(run.Progress);
                    // Without a readable ticket the payment may have been taken: it is not sent again.
                    if (!Refresh(run)) return Step.Interrupted;
                    if (run.Ticket.Payments.Count > paymentsBefore || run.Ticket.TotalPayment > paidBefore)
                        return Step.Ok;
                    // The ticket showed no payment after the restart, so the payment is sent again
                    // on the new handle.
                    continue;
                }

                if (FiscalCodes.IsUncertain(r))
                {
                    // The payment may still be running on the device: poll the ticket for the card
                    // timeout, giving up early only after a run of unreachable results.
                    var pollUntil = DateTime.UtcNow.AddSeconds(_options.CardTimeoutSeconds);
                    int unreachable = 0;
                    while (DateTime.UtcNow < pollUntil)
                    {
                        if (Refresh(run))
                        {
                            unreachable = 0;
                            if (run.Ticket.Payments.Count > paymentsBefore || run.Ticket.TotalPayment > paidBefore)
                            {
                                run.Notes.Add("Ödeme yanıtı gecikti; ödeme cihazdan doğrulandı.");
                                return Step.Ok;
                            }
                        }
                        else if (IsUnreachable(run.LastCode) && ++unreachable >= UnreachableGiveUpPolls)
                            return Step.Interrupted;
                        _host.Status(unreachable == 0
                            ? "Ödeme cihazda sürüyor — kart / ödeme cevabı bekleniyor…"
                            : "Cihaz yanıt vermiyor — bağlantı bekleniyor…");
                        if (!_host.Wait(3000, run.Token)) return Step.Interrupted;
                    }
                    // One final read decides.
                    if (!Refresh(run))
                        return Step.Interrupted;
                    // The last decision looks at the paid total only. A payment entry with no
                    // amount change counts as failed here.
                    if (run.Ticket.TotalPayment <= paidBefore)
                        return Step.Failed;
                    return Step.Ok;
                }

                if (FiscalCodes.NeedsReconnect(r))
                    return Step.Interrupted;

                // Refresh so the caller sees what is already on the ticket.
                Refresh(run);
                return Step.Failed;
            }
        }

        /// Cancels the ticket left open on the device: its payments newest-first, then the whole ticket.
        public JobResult CancelOpenTicket(string jobId, CancellationToken token)
        {
            var echo = _device.Echo(out var info);
            if (echo != 0) return DeviceUnavailable(jobId, echo);
            var probe = ProbeOpenTicket(out var open);
            if (probe != 0) return DeviceUnavailable(jobId, probe);
            if (open == 0)
            {
                _journal.Clear();
                return new JobResult { JobId = jobId, Outcome = JobOutcome.Done, Message = "Cihazda açık fiş yok." };
            }
            var run = new Run { Job = new FiscalJob { JobId = jobId }, Handle = open, Token = token };
            bool cancelled = CancelTicket(run);
            _journal.Clear();
            if (!cancelled)
                return JobResult.Fail(jobId, run.LastCode,
                    "Açık fiş iptal edilemedi: " + _device.Describe(run.LastCode),
                    JobOutcome.NeedsAttention);
            return new JobResult { JobId = jobId, Outcome = JobOutcome.Done, Message = "Açık fiş iptal edildi." };
        }

        private bool CancelTicket(Run run)
        {
            // The ticket must be read first, because payments are voided by their device index.
            if (!Refresh(run)) return false;
            // The ticket is past the before-MF step. PaymentCanNotVoid is set as the code returned
            // to the caller, and nothing is voided.
            if (run.Ticket.BeforeMfPrinted)
            {
                run.LastCode = FiscalCodes.PaymentCanNotVoid;
                return false;
            }

            // Payments are voided newest first. Stopping at the first failure leaves the ticket
            // with its older payments and open for the cashier.
            foreach (var payment in run.Ticket.Payments.OrderByDescending(p => p.Index).ToList())
            {
                _host.Status("Ödeme iptal ediliyor: " + payment.Name);
                var r = _device.VoidPayment(run.Handle, payment.Index, out _);
                run.LastCode = r;
                if (r != 0) { _host.Log("Ödeme iptali: " + _device.Describe(r)); return false; }
            }
            _host.Status("Fiş iptal ediliyor…");
            var result = _device.VoidAll(run.Handle, out _);
            run.LastCode = result;
            // NoTicketToVoid from VoidAll is accepted as success and the ticket is still closed.
            if (result != 0 && result != FiscalCodes.NoTicketToVoid) return false;
            _device.Close(run.Handle, out _, out _, out _);
            return true;
        }

        // ------------------------------------------------------------- abort & close-out

        private JobResult Abort(Run run, string reason)
        {
            // The original failure code is kept, because CancelTicket overwrites LastCode.
            uint was = run.LastCode;
            if (CancelTicket(run))
            {
                _journal.Clear();
                var result = JobResult.Fail(run.Job.JobId, was,
                    reason + " Fiş iptal edildi.", JobOutcome.Failed);
                result.Notes.AddRange(run.Notes);
                _host.Status(reason);
                return result;
            }
            // NOT Failed: the device may still hold the ticket, so the cashier has to finish it.
            var attention = JobResult.Fail(run.Job.JobId, run.LastCode,
                reason + " Fiş otomatik iptal edilemedi; cihazdan tamamlayın ya da iptal edin.",
                JobOutcome.NeedsAttention);
            attention.Notes.AddRange(run.Notes);
            // The journal is cleared on both outcomes. A ticket that could not be cancelled is
            // left to the cashier and not resumed.
            _journal.Clear();
            _host.Status(attention.Message);
            return attention;
        }

        private JobResult Finish(Run run, Step step, string where, JobOutcome failOutcome = JobOutcome.Failed)
        {
            // Connection lost mid-ticket: no cancel attempt (it would fail the same way). The journal
            // keeps the handle and progress so the ticket can be resumed.
            if (step == Step.Interrupted)
            {
                // The journal is left alone on purpose. It still holds the handle and last step
                // that Resume needs.
                var paused = JobResult.Fail(run.Job.JobId, run.LastCode,
                    $"{where}: cihazla bağlantı kesildi ({_device.Describe(run.LastCode)}). Bağlantı gelince fiş kaldığı yerden sürecek.",
                    JobOutcome.Interrupted);
                paused.Notes.AddRange(run.Notes);
                return paused;
            }
            // Without a handle no ticket was opened, so there is nothing to cancel.
            if (run.Handle == 0)
            {
                _journal.Clear();
                return JobResult.Fail(run.Job.JobId, run.LastCode, $"{where}: {_device.Describe(run.LastCode)}", JobOutcome.Failed);
            }
            if (failOutcome == JobOutcome.NeedsAttention)
            {
                var attention = JobResult.Fail(run.Job.JobId, run.LastCode,
                    $"{where} basılamadı: {_device.Describe(run.LastCode)}. Fiş cihazda tamamlanmalı.",
                    JobOutcome.NeedsAttention);
                attention.Notes.AddRange(run.Notes);
                return attention;
            }
            return Abort(run, $"{where}: {_device.Describe(run.LastCode)}.");
        }

        /// A ticket already open on the device: a payment-free one is cancelled and the job continues;
        /// one with payments or a printed end part needs the cashier.
        private JobResult CleanForeignTicket(ulong handle, CancellationToken token)
        {
            // A throwaway run with no Progress, so Refresh will not write the other ticket's
            // handle into this job's journal.
            var orphan = new Run { Job = new FiscalJob(), Handle = handle, Token = token };
            if (!Refresh(orphan))
                return JobResult.Fail(string.Empty, orphan.LastCode, "Cihazdaki açık fiş okunamadı.", JobOutcome.Interrupted);
            // A ticket that holds payments or has passed before-MF is never voided automatically.
            if (orphan.Ticket.Payments.Count > 0 || orphan.Ticket.BeforeMfPrinted)
                return JobResult.Fail(string.Empty, 0,
                    "Cihazda ödemesi alınmış açık bir fiş var; önce cihazdan tamamlayın.", JobOutcome.NeedsAttention);
            _host.Log("Cihazda yarım kalmış, ödemesiz açık fiş iptal ediliyor.");
            if (!CancelTicket(orphan))
                return JobResult.Fail(string.Empty, orphan.LastCode,
                    "Cihazdaki açık fiş iptal edilemedi: " + _device.Describe(orphan.LastCode),
                    JobOutcome.NeedsAttention);
            return null;
        }

        // ------------------------------------------------------------ batched commands

        /// Sends the header and the leading items without a pending discount as batch commands.
        /// Returns Ok when the batch is skipped or completed, or when the ticket could be read back
        /// after a failure; Interrupted only when the ticket cannot be read and the outcome is uncertain.
        private Step SendBatched(Run run)
        {
            // A BatchSize of 0 or less turns batching off.
            if (_options.BatchSize <= 0) return Step.Ok;
            // An invoice head goes out one command at a time.
            if (!run.Ticket.HeaderPrinted && run.Job.Invoice) return Step.Ok;

            var items = run.Plan.Items;
            while (true)
            {
                bool withHeader = !run.Ticket.HeaderPrinted;
                int before = run.Ticket.ItemCount, i = before;
                var chunk = new List<BatchCommand>();
                if (withHeader) chunk.Add(BatchCommand.Header(run.Kind));
                // A batch stops at the first item with a discount, so the one-by-one path can send
                // that item together with its discount.
                while (i < items.Count && chunk.Count < _options.BatchSize && run.Plan.Discounts[i] == 0)
                    chunk.Add(BatchCommand.Sale(items[i++]));
                // A batch needs at least two commands; a single item goes through Exec, which
                // handles retries.
                if (chunk.Count < 2) return Step.Ok;

                _host.Status(i - before == 1
                    ? $"Ürün {i}/{items.Count} gönderiliyor…"
                    : $"Ürünler gönderiliyor ({before + 1}–{i}/{items.Count})…");
                var result = _device.SendBatch(run.Handle, chunk, out var t, out int sub, out uint subCode);
                // A batch counts as done only when it reports no failed subcommand and the
                // returned item count matches exactly. Anything else falls through to reading the
                // ticket back.
                if (result == 0 && sub < 0 && t != null && t.ItemCount == i)
                {
                    run.Ticket = t;
                    run.Progress.ItemsSent = i;
                    Save(run, "urunler");
                    continue;
                }
                // BatchNotSent means the batch was never sent, so going on item by item is safe
                // without reading the ticket.
                if (result == FiscalCodes.BatchNotSent)
                {
                    _host.Log("Toplu gönderim hazırlanamadı; ürünler tek tek gönderiliyor.");
                    return Step.Ok;
                }
                _host.Log(result != 0
                    ? $"Toplu gönderim: {result} {_device.Describe(result)}; fiş cihazdan okunup tek tek sürüyor."
                    : sub >= 0
                        ? $"Toplu gönderim {sub + 1}. komutta durdu: {subCode} {_device.Describe(subCode)}; tek tek sürüyor."
                        : "Toplu gönderim yanıtı beklenenden farklı; fiş cihazdan okunup tek tek sürüyor.");
                // Something in the chunk may have run: read the ticket before the one-by-one path plans on it.
                if (Refresh(run)) { run.Progress.ItemsSent = run.Ticket.ItemCount; Save(run, "urunler"); return Step.Ok; }
                // The ticket could not be read. An uncertain result or a batch of unclear outcome
                // is Interrupted, since items may have printed; a clear device error falls back to
                // one-by-one.
                return result == 0 || FiscalCodes.IsUncertain(result) ? Step.Interrupted : Step.Ok;
            }
        }

        private bool Refresh(Run run)
        {
            var result = _device.GetTicket(run.Handle, out var ticket);
            if (result == 0 && ticket != null) { run.Ticket = ticket; return true; }
            // An invalid handle on a read: Start is sent again and the read is tried once more
            // under the new handle, which is journalled when the run has progress.
            if (result == FiscalCodes.InvalidHandle)
            {
                // Start again and read the ticket under the handle the device hands back.
                uint start = _device.Start(out ulong restarted);
                if ((start == 0 || start == FiscalCodes.AlreadyDone) && restarted != 0)
                {
                    run.Handle = restarted;
                    if (run.Progress != null)
                    {
                        run.Progress.Handle = restarted;
                        _journal.Save(run.Progress);
                    }
                    result = _device.GetTicket(run.Handle, out ticket);
                    if (result == 0 && ticket != null) { run.Ticket = ticket; return true; }
                }
            }
            // Only a failed read sets LastCode, so callers can tell unreachable codes from others.
            run.LastCode = result;
            return false;
        }

        /// Polls until the current ticket is readable again, for at most the reconnect window.
        private bool WaitForTicket(Run run)
        {
            var until = DateTime.UtcNow.AddSeconds(_options.ReconnectWaitSeconds);
            do
            {
                if (Refresh(run)) return true;
                if (DateTime.UtcNow > until) return false;
                _host.Status(run.LastCode == FiscalCodes.DllBusy
                    ? "Cihaz meşgul (fiş / banka slibi basıyor olabilir) — bekleniyor…"
                    : "Cihaza ulaşılamıyor — kablo / ağ bağlantısını kontrol edin.");
            } while (_host.Wait(3000, run.Token));
            return false;
        }

        // ------------------------------------------------------- KDV / departments / apps

        private uint EnsureTables(int zNo)
        {
            // An empty table set is always read again, even when its Z number matches.
            if (!_tables.IsEmpty && _tables.ZNo == zNo) return 0;
            var result = _device.ReadTaxRates(out var rates);
            if (result != 0) return result;
            result = _device.ReadDepartments(out var departments);
            if (result != 0) return result;
            // The tables are replaced only after both reads succeed, so a failure halfway keeps
            // the older tables.
            _tables.TaxRates.Clear();
            _tables.TaxRates.AddRange(rates);
            _tables.Departments.Clear();
            _tables.Departments.AddRange(departments);
            _tables.ZNo = zNo;
            _tables.ReadAtUtc = DateTime.UtcNow;
            _host.Log($"KDV tablosu okundu (Z {zNo}): " + string.Join(", ", _tables.AvailableRates().Select(DeviceTables.FormatRate)));
            return 0;
        }

        /// Picks the device's meal card application for the payment's brand. Without a brand, a match
        /// by name or the only application on the device is used.
        private PaymentApp FindMealApp(JobPayment payment, out string error)
        {
            error = null;
            var result = _device.ReadMealApps(out var apps);
            if (result != 0 || apps.Count == 0)
            {
                error = "Cihazda yemek kartı uygulaması yok" + (result != 0 ? ": " + _device.Describe(result) : ".");
                return null;
            }

            // The brand: the sale names it, else it is derived from the provider or label.
            int bkm = payment.BkmId > 0 ? payment.BkmId : MealProviders.BkmIdOf(payment.Provider.Length > 0 ? payment.Provider : payment.Label);
            if (bkm == 0)
            {
                // With no brand known, a match by name is tried before falling back to the only
                // application on the device.
                var byName = MealProviders.MatchByName(apps, payment.Provider.Length > 0 ? payment.Provider : payment.Label);
                if (byName != null) return byName;
            }

            if (bkm == 0)
            {
                if (apps.Count == 1) return apps[0];
                error = "Yemek kartı markası belirtilmedi; cihazda birden çok yemek kartı uygulaması var.";
                return null;
            }

            // The brand's own application only.
            var match = apps.FirstOrDefault(a => a.BkmId == bkm)
                        ?? MealProviders.MatchByName(apps, payment.Provider.Length > 0 ? payment.Provider : payment.Label);
            if (match == null) error = "Cihazda bu yemek kartının uygulaması yok (" + payment.Provider + payment.Label + ").";
            return match;
        }

        // ---------------------------------------------------------------- result + plumbing

        private JobResult DeviceUnavailable(string jobId, uint code)
            => JobResult.Fail(jobId, code, "Cihaza ulaşılamıyor: " + _device.Describe(code), JobOutcome.Interrupted);

        private JobResult BuildResult(Run run, JobOutcome outcome, string message)
        {
            var ticket = run.Ticket ?? new DeviceTicket();
            var result = new JobResult
            {
                JobId = run.Job.JobId,
                Outcome = outcome,
                Message = message,
                Document = run.Job.Invoice ? run.Job.InvoiceType : "fis",
                ZNo = ticket.ZNo, FNo = ticket.FNo, EJNo = ticket.EJNo,
                Total = ticket.TotalAmount, Paid = ticket.TotalPayment,
                Date = ticket.Date, Time = ticket.Time, UniqueId = ticket.UniqueId
            };
            foreach (var p in ticket.Payments)
                result.Payments.Add(new ResultPayment { Type = PaymentTypeName(p.Type), Amount = p.Amount, Name = p.Name, Info = p.Info });
            result.Notes.AddRange(run.Notes);
            return result;
        }

        private void Save(Run run, string step)
        {
            run.Progress.Step = step;
            run.Progress.Handle = run.Handle;
            _journal.Save(run.Progress);
        }

        private static TicketKind KindOf(FiscalJob job) =>
            job.Invoice ? TicketKind.Invoice : TicketKind.Sale;

        private static string PaymentStatus(JobPayment p, uint amount)
        {
            string m = JobPlanner.Money(amount);
            switch (p.Kind)
            {
                case PaymentKind.Cash: return "Nakit ödeme: " + m;
                case PaymentKind.Card: return "Kart ödemesi bekleniyor — kartı cihaza okutun: " + m;
                case PaymentKind.Meal: return "Yemek kartı ödemesi bekleniyor: " + m;
                default: return "Ödeme: " + m;
            }
        }

        /// <summary>
        /// Maps the device's payment type codes 1, 4 and 8 to result names; every other code
        /// becomes "diger".
        /// </summary>
        public static string PaymentTypeName(ulong type)
        {
            switch (type)
            {
                case 1: return "nakit";
                case 4: return "kart";
                case 8: return "yemek";
                default: return "diger";
            }
        }

        private sealed class Run
        {
            public FiscalJob Job;
            public JobPlan Plan;
            public JobProgress Progress;
            public ulong Handle;
            public TicketKind Kind;
            public DeviceTicket Ticket;
            public uint LastCode;
            public bool Fresh;
            public CancellationToken Token;
            public readonly List<string> Notes = new List<string>();
        }

        private enum Step { Ok, Failed, Interrupted }
    }
}
