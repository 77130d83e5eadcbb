/*
 * Keeps finished job results in a JSON file so that a result the host has not yet collected
 * survives a restart and can be reported on request. The whole list is read once in the
 * constructor, held in memory and rewritten in full after each change, with every access under one
 * lock. Add keeps at most one entry per job and trims the oldest beyond 500; MarkReported flags
 * entries the host has received, and Unreported lists the rest for resending. Find answers status
 * queries without restarting work, and hides Interrupted results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using QuariRel.Core.Fiscal;

namespace QuariRel.Core.Storage
{
    /// <summary>
    /// İş sonuçları. Host sonucu teslim almadan cihaz yeniden açılırsa sonuç KAYBOLMAZ -
    /// host "ne oldu?" diye sorduğunda buradan verilir.
    /// </summary>
    public sealed class ResultStore
    {
        /// <summary>
        /// Example: after the 501st Add, RemoveRange(0, 1) drops the oldest entry, reported or not.
        /// </summary>
        private const int Keep = 500;
        private readonly string _path;
        private readonly object _lock = new object();

        private sealed class Entry
        {
            public JobResult Result { get; set; }

            /// <summary>Host bu sonucu aldı mı? Alınmamışlar yeniden denenir.</summary>
            public bool Reported { get; set; }

            public DateTime AtUtc { get; set; }
        }

        private sealed class State
        {
            public List<Entry> Entries { get; set; } = new List<Entry>();
        }

        private State _state;

        public ResultStore(string directory)
        {
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, "sonuclar.json");
            // Read runs only here; later edits to the file on disk are not seen.
            _state = Read();
        }

        public void Add(JobResult result)
        {
            lock (_lock)
            {
                // A repeat JobId replaces the earlier entry, moves it to the end and resets
                // Reported to false.
                _state.Entries.RemoveAll(e => e.Result.JobId == result.JobId);
                _state.Entries.Add(new Entry { Result = result, Reported = false, AtUtc = DateTime.UtcNow });
                if (_state.Entries.Count > Keep)
                {
                    _state.Entries.RemoveRange(0, _state.Entries.Count - Keep);
                }
                Write();
            }
        }

        /// <summary>Host ne olduğunu soruyor - işi yeniden BAŞLATMIYORUZ.</summary>
        public JobResult Find(string jobId)
        {
            lock (_lock)
            {
                Entry e = _state.Entries.LastOrDefault(x => x.Result.JobId == jobId);
                // An Interrupted result is treated as unknown and returns null, the same as a
                // missing job.
                return e == null || e.Result.Outcome == JobOutcome.Interrupted ? null : e.Result;
            }
        }

        public List<JobResult> Unreported()
        {
            lock (_lock)
            {
                // Interrupted results are included here even though Find hides them.
                return _state.Entries.Where(e => !e.Reported).Select(e => e.Result).ToList();
            }
        }

        public void MarkReported(string jobId)
        {
            lock (_lock)
            {
                // The file is rewritten even when no entry matches jobId.
                foreach (Entry e in _state.Entries.Where(e => e.Result.JobId == jobId))
                {
                    e.Reported = true;
                }
                Write();
            }
        }

        public List<JobResult> Recent(int count)
        {
            lock (_lock)
            {
                // Newest first; a count larger than the list returns every entry.
                return _state.Entries.Skip(Math.Max(0, _state.Entries.Count - count))
                    .Reverse()
                    .Select(e => e.Result)
                    .ToList();
            }
        }

        private State Read()
        {
            try
            {
                return File.Exists(_path)
                    ? JsonConvert.DeserializeObject<State>(File.ReadAllText(_path)) ?? new State()
                    : new State();
            }
            catch (Exception)
            {
                // bozuk dosya açılışı düşürmemeli
                return new State();
            }
        }

        /// <summary>
        /// Written via a temporary file then replace or move, so a crash leaves the previous file
        /// whole; callers hold _lock.
        /// </summary>
        private void Write()
        {
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(_state));
            if (File.Exists(_path))
            {
                File.Replace(tmp, _path, null);
            }
            else
            {
                File.Move(tmp, _path);
            }
        }
    }
}
