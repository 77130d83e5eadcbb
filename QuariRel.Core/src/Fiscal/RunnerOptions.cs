/*
 * Holds the tunable values for a fiscal runner: card settings, waits in seconds, command timeouts
 * in milliseconds and batch size. Each value keeps its default unless Apply finds a numeric entry
 * for it in a JSON object.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuariRel.Core.Fiscal
{
    public sealed class RunnerOptions
    {
        public int CardBankBkmId { get; set; } = 0;
        public uint CardSubtype { get; set; } = 0;

        public int BusyRetrySeconds { get; set; } = 60;
        public int PaperWaitSeconds { get; set; } = 600;
        public int CardTimeoutSeconds { get; set; } = 180;
        public int ReconnectWaitSeconds { get; set; } = 60;

        public int CommandTimeoutMs { get; set; } = 10000;
        public int PrintMfTimeoutMs { get; set; } = 20000;
        public int PrintMfCardTimeoutMs { get; set; } = 90000;

        public int BatchSize { get; set; } = 30;

        /// <summary>
        /// A null config leaves every property unchanged.
        /// </summary>
        public void Apply(JObject config)
        {
            if (config == null)
            {
                return;
            }

            CardBankBkmId = Int(config, "cardBankBkmId", CardBankBkmId);
            // The value is read as int and then cast, so a negative entry wraps. For example, -1
            // becomes 4294967295.
            CardSubtype = (uint)Int(config, "cardSubtype", (int)CardSubtype);
            BusyRetrySeconds = Int(config, "busyRetrySeconds", BusyRetrySeconds);
            PaperWaitSeconds = Int(config, "paperWaitSeconds", PaperWaitSeconds);
            CardTimeoutSeconds = Int(config, "cardTimeoutSeconds", CardTimeoutSeconds);
            ReconnectWaitSeconds = Int(config, "reconnectWaitSeconds", ReconnectWaitSeconds);
            CommandTimeoutMs = Int(config, "commandTimeoutMs", CommandTimeoutMs);
            PrintMfTimeoutMs = Int(config, "printMfTimeoutMs", PrintMfTimeoutMs);
            PrintMfCardTimeoutMs = Int(config, "printMfCardTimeoutMs", PrintMfCardTimeoutMs);
            BatchSize = Int(config, "batchSize", BatchSize);
        }

        /// <summary>
        /// Only Integer or Float tokens are used, and a Float token is converted to int. A missing
        /// key, a string or any other token type returns fallback, which is the property's current
        /// value.
        /// </summary>
        private static int Int(JObject o, string name, int fallback)
        {
            JToken token = o[name];
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                ? token.Value<int>()
                : fallback;
        }
    }
}
