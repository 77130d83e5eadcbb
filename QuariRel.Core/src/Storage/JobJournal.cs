/*
 * Keeps the progress of the single job in hand so that work cut off by power loss or shutdown can
 * resume from the last saved step. FileJobJournal stores one JobProgress as JSON in a fixed file,
 * MemoryJobJournal keeps it in a string, and both serialise a fresh copy on Save and deserialise a
 * new object on Load. Clear removes the record once the job needs no resuming.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace QuariRel.Core.Storage
{
    /// <summary>
    /// O an aktif olan tek işin durumu. Cihaz yarıda kesilirse (elektrik, kapatma) yeniden
    /// açıldığında buradan okunur ve nerede kalındığı bilinir.
    /// Küçük bir dosya; her adımda yazılır.
    /// </summary>
    public sealed class JobProgress
    {
        public string JobId { get; set; } = string.Empty;
        public string JobJson { get; set; } = string.Empty;

        /// <summary>
        /// Starts as "received"; the meaning of other steps is set by whoever saves progress.
        /// </summary>
        public string Step { get; set; } = "received";

        /// <summary>io_buffer'dan alınan handle.</summary>
        public ulong Handle { get; set; }

        public int ItemsSent { get; set; }
        public int PaymentsDone { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    public sealed class FileJobJournal : IJobJournal
    {
        private readonly string _path;

        public FileJobJournal(string directory)
        {
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, "acik-is.json");
        }

        /// <summary>
        /// Returns null both when no job is open and when the file cannot be read or parsed, so
        /// callers cannot tell the two apart.
        /// </summary>
        public JobProgress Load()
        {
            try
            {
                return File.Exists(_path)
                    ? JsonConvert.DeserializeObject<JobProgress>(File.ReadAllText(_path))
                    : null;
            }
            catch (Exception)
            {
                return null; // bozuk dosya işi düşürmemeli
            }
        }

        public void Save(JobProgress progress)
        {
            // Stamps UpdatedUtc on the caller's object as well as in the file.
            progress.UpdatedUtc = DateTime.UtcNow;
            // yarı yazılmış dosya diye bir şey olmasın - atomik değiştir
            string tmp = _path + ".tmp";
            // The full text goes to the .tmp file first and then replaces or becomes the real
            // file, so a crash mid-write leaves the previous version intact; a leftover .tmp is
            // overwritten next time.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(progress, Formatting.Indented));
            if (File.Exists(_path))
            {
                File.Replace(tmp, _path, null);
            }
            else
            {
                File.Move(tmp, _path);
            }
        }

        public void Clear()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }

    /// <summary>Test için.</summary>
    public sealed class MemoryJobJournal : IJobJournal
    {
        private string _json;

        /// <summary>
        /// Load returns a new object each call, matching the file journal's behaviour.
        /// </summary>
        public JobProgress Load() => _json != null ? JsonConvert.DeserializeObject<JobProgress>(_json) : null;
        public void Save(JobProgress progress) => _json = JsonConvert.SerializeObject(progress);
        public void Clear() => _json = null;
    }
}
