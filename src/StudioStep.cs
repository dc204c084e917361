namespace ZenvaTra
{
    // One step of a Studio pipeline (JSON keys name, script, args).
    public class StudioStep
    {
        public string Name = "";
        public string Script = "";
        public string Args = "";
    }
}
