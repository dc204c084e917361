namespace ZenvaTra
{
    // Receives the "changed" flag of the developer toggle: SpiritDev.Toggle(cfg, vault, out LongLatency.Changed)
    // (MainTrayCockpit.7.cs). It must be a field, since it is passed as out.
    public static class LongLatency
    {
        public static bool Changed;
    }
}
