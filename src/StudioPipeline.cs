using System.Collections.Generic;

namespace ZenvaTra
{
    // A Studio pipeline (JSON keys id, name, category, description, notes, python, workdir, guide, output_folder, steps).
    public class StudioPipeline
    {
        public string Id = "";
        public string Name = "";
        public string Category = "";
        public string Description = "";
        public string Notes = "";
        public string Python = "";
        public string WorkDir = "";
        public string Guide = "";
        public string Folder = "";
        public List<StudioStep> Steps = new List<StudioStep>();
    }
}
