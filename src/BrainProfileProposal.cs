namespace ZenvaTra
{
    // One condensed fact from an import, waiting for the user's review.
    // Stufe: 'sicher' once accepted, 'wahrscheinlich' with two or more sources,
    // otherwise 'Vermutung'.
    public class BrainProfileProposal
    {
        public bool Rueckfrage;
        public bool Ueberholt;
        /// <summary>
        /// Computed from State and Belege on every read; it is not stored.
        /// </summary>
        public string Stufe { get { return State == "accepted" ? "sicher" : (Belege >= 2 ? "wahrscheinlich" : "Vermutung"); } }
        public string Id = "";
        public string State = "open";
        public string Category = "";
        public string Fact = "";
        public string Source = "";
        public string Date = "";
        /// <summary>
        /// Starts at 1 for a single source; at 2 or more the level becomes 'wahrscheinlich'.
        /// </summary>
        public int Belege = 1;
    }
}
