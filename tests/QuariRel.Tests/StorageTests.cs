/*
 * Checks the agent's files on disk: ResultStore and FileJobJournal in a per-test temporary
 * directory, RunnerOptions merged from JSON, and AgentSettings in the shared data directory. The
 * store tests open a second instance over the same directory. This shows the data came back from
 * disk.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Storage;
using Xunit;

namespace QuariRel.Tests
{
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own directory, removed in
        /// Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quarirel-test-" + Guid.NewGuid().ToString("N"));

        public StorageTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void ResultStore_replaces_the_same_id_hides_interrupted_and_lists_unreported()
        {
            var store = new ResultStore(_dir);
            // Find returns null for an Interrupted result.
            store.Add(JobResult.Fail("a", 0, "kesildi", JobOutcome.Interrupted));
            Assert.Null(store.Find("a"));
            // A later result with the same id a replaces the interrupted one.
            store.Add(new JobResult { JobId = "a", Outcome = JobOutcome.Done, FNo = 7 });
            store.Add(new JobResult { JobId = "b", Outcome = JobOutcome.Failed });
            // Only b is marked reported, so after reopening Unreported lists just a.
            store.MarkReported("b");

            var reopened = new ResultStore(_dir);
            Assert.Equal(7, reopened.Find("a").FNo);
            Assert.Equal(new[] { "a" }, reopened.Unreported().Select(r => r.JobId).ToArray());
            // Recent lists the newest first, and b was added last.
            Assert.Equal(new[] { "b", "a" }, reopened.Recent(5).Select(r => r.JobId).ToArray());
        }

        [Fact]
        public void FileJobJournal_brings_back_saved_progress_until_cleared()
        {
            var journal = new FileJobJournal(_dir);
            // The second Save replaces the first, so Load returns the urunler step with its handle
            // and item count.
            journal.Save(new JobProgress { JobId = "j", Step = "baslatildi", Handle = 42 });
            journal.Save(new JobProgress { JobId = "j", Step = "urunler", Handle = 42, ItemsSent = 3 });
            var back = new FileJobJournal(_dir).Load();
            Assert.Equal("urunler", back.Step);
            Assert.Equal(42ul, back.Handle);
            Assert.Equal(3, back.ItemsSent);
            journal.Clear();
            // After Clear, Load returns null.
            Assert.Null(journal.Load());
        }

        [Fact]
        public void RunnerOptions_keep_their_values_for_absent_and_non_numeric_keys()
        {
            var options = new RunnerOptions();
            // The string "60" and the null are skipped, keeping PaperWaitSeconds at 600 and
            // CommandTimeoutMs at 10000.
            options.Apply(JObject.Parse(@"{""batchSize"":5,""paperWaitSeconds"":""60"",""commandTimeoutMs"":null}"));
            // 2.0 is accepted as 2. The second Apply leaves BatchSize at 5, which was set by the
            // first.
            options.Apply(JObject.Parse(@"{""busyRetrySeconds"":2.0}"));
            Assert.Equal(5, options.BatchSize);
            Assert.Equal(600, options.PaperWaitSeconds);
            Assert.Equal(10000, options.CommandTimeoutMs);
            Assert.Equal(2, options.BusyRetrySeconds);
        }

        [Fact]
        public void AgentSettings_come_back_after_Load_and_an_unreadable_file_gives_defaults()
        {
            var path = Path.Combine(AgentSettings.DataDirectory, "ayarlar.json");
            // This test writes the real settings file, so its content is kept here and restored or
            // deleted in finally.
            var kept = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                var settings = AgentSettings.Load();
                settings.Username = "kasiyer";
                settings.PasswordProtected = "x";
                settings.DeviceIp = "127.0.0.1";
                settings.Override.Enabled = true;
                settings.Override.ComPort = "COM3";
                settings.Save();
                // Saving twice in a row must still load back the same values.
                settings.Save();

                var back = AgentSettings.Load();
                Assert.True(back.HasLogin);
                Assert.Equal("127.0.0.1", back.DeviceIp);
                Assert.True(back.Override.Enabled);
                Assert.Equal("COM3", back.Override.ComPort);

                // Unparsable JSON makes Load return defaults: no login, port 7500, and the
                // override off.
                File.WriteAllText(path, "{bozuk");
                var defaults = AgentSettings.Load();
                Assert.False(defaults.HasLogin);
                Assert.Equal(7500, defaults.DevicePort);
                Assert.False(defaults.Override.Enabled);
            }
            finally
            {
                if (kept != null) File.WriteAllText(path, kept); else File.Delete(path);
            }
        }
    }
}
