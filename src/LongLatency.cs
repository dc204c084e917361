namespace ZenvaTra
{
    // Receives the "changed" flag of the developer toggle: SpiritDev.Toggle(cfg, vault, out LongLatency.Changed)
    // (MainTrayCockpit.ApprovalsAndHelp.cs). It must be a field, since it is passed as out.
    public static class LongLatency
    {
        public static bool Changed;
    }
}
