/*
 * Holds the program's saved settings: the ValsavanPos login, the chosen branch and device, how
 * that device is reached, and a connection override that can be switched on separately. Load
 * builds an instance from ayarlar.json in the data directory. Save writes the same object back as
 * indented JSON, so every public property except HasLogin goes through the file. Properties start
 * with non-null defaults, and Newtonsoft fills only the fields the file contains, so an older or
 * partial file keeps the defaults for the rest.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using QuariRel.Core.Util;

namespace QuariRel.Core.Config
{
    /// <summary>
    /// Programın ayarları: ValsavanPos girişi, seçilen cihaz ve bağlantısı. DataDirectory içindeki
    /// ayarlar.json dosyasında durur.
    /// </summary>
    public sealed class AgentSettings
    {
        public static string DataDirectory => DataPaths.Directory;

        /// <summary>
        /// Evaluated on each access, so it follows whatever DataDirectory currently returns.
        /// </summary>
        private static string FilePath => Path.Combine(DataDirectory, "ayarlar.json");

        /// <summary>ValsavanPos sunucusunun adresi; ayarlar.json'da başka sunucuya çevrilebilir.</summary>
        public string ApiBaseUrl { get; set; } = "https://api.valsavanpos.example/";
        public string TenantHost { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string PasswordProtected { get; set; } = string.Empty;
        public string RefreshTokenProtected { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;

        public string DeviceSerial { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>"usb" ya da bir ağ bağlantı tipi ("wifi", "ethernet").</summary>
        public string DeviceConnection { get; set; } = string.Empty;
        public string DeviceIp { get; set; } = string.Empty;
        public int DevicePort { get; set; } = 7500;
        public int DeviceBaudRate { get; set; } = 115200;
        public string DeviceComPort { get; set; } = string.Empty;

        /// <summary>USB aramasında cihazın son bulunduğu port; bir sonraki bağlantıda önce o denenir.</summary>
        public string LastComPort { get; set; } = string.Empty;

        /// <summary>Teknik ekrandaki geçici bağlantı ayarı.</summary>
        public ConnectionOverride Override { get; set; } = new ConnectionOverride();

        /// <summary>
        /// This is a derived value and is kept out of the file. It is true only when both the user
        /// name and the stored password are non-empty.
        /// </summary>
        [JsonIgnore]
        public bool HasLogin => Username.Length > 0 && PasswordProtected.Length > 0;

        public static AgentSettings Load()
        {
            try
            {
                // A file holding the JSON literal null deserializes to null, and the ?? turns that
                // into a default instance as well.
                return File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(FilePath)) ?? new AgentSettings()
                    : new AgentSettings();
            }
            catch (Exception)
            {
                return new AgentSettings(); // bozuk dosya açılışı düşürmemeli
            }
        }

        public void Save()
        {
            string path = FilePath;
            string tmp = path + ".tmp";
            // Writing to the .tmp file first means a failed or interrupted write leaves the
            // previous ayarlar.json untouched. The directory must already exist, since nothing
            // here creates it, and any IO exception reaches the caller.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            // File.Replace needs an existing destination, hence the File.Move branch for the very
            // first save. The null backup argument means no copy of the old file is kept.
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }

    /// <summary>
    /// Enabled starts false. The other fields default to a USB connection with the same port and
    /// baud values that AgentSettings uses for the selected device.
    /// </summary>
    public sealed class ConnectionOverride
    {
        public bool Enabled { get; set; }
        public string Connection { get; set; } = "usb";
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; } = 7500;
        public string ComPort { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 115200;
    }
}
