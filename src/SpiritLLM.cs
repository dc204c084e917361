using System;
using System.IO;

namespace ZenvaTra
{
    // Local AI checks for the in-cockpit setup.
    public static class SpiritLLM
    {
        // A local AI answers: LM Studio or Ollama lists a model.
        public static bool KiDa()
        {
            try { return BrainRouter.LocalModels().Count > 0 || BrainRouter.EffectiveLocal(null) != null; } catch { return false; }
        }

        // Ollama is installed or its port is open.
        public static bool OllamaBereit()
        {
            try
            {
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Ollama\\ollama.exe"))) return true;
                return BrainRouter.PortOffenOeffentlich(11434);
            }
            catch { return false; }
        }
    }
}
