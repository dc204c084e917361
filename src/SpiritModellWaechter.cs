using System.Threading;

namespace ZenvaTra
{
    // Background watcher that keeps the local model in step with the chosen brain: while the local
    // brain (or "lokal_zuerst") is chosen and the local server is down, it starts LM Studio / Ollama
    // again with the chosen model (SpiritLokalHeilen). Called at every start without try: returns at once.
    public static class SpiritModellWaechter
    {
        static Timer _timer;

        public static void Start(string vault)
        {
            try
            {
                if (_timer != null || string.IsNullOrEmpty(vault)) return;
                _timer = new Timer(delegate { Pruefen(vault); }, null, 60000, 5 * 60000);
            }
            catch { }
        }

        static void Pruefen(string vault)
        {
            try
            {
                var cfg = CoreGuard.LoadOrCreateConfig(vault);
                bool lokal = BrainRouter.Mode(cfg) == "lokal" || BrainRouter.S(cfg, "lokal_zuerst").ToLowerInvariant() == "true";
                if (lokal && SpiritLokalHeilen.Installiert()) SpiritLokalHeilen.Versuchen(BrainRouter.S(cfg, "lokal_modell"), vault, false);
            }
            catch { }
        }
    }
}
