/*
 * Holds one search hit as plain string fields plus a tick count, and builds a one-line display
 * label whose wording depends on whether Art is "mail", "fund" or anything else.
 */
using ZenvaTra;
using System.Web.Script.Serialization;

namespace ZenvaTra {
    // Eine Fundstelle: Mail, Fundzettel oder Dokument, mit Beschriftung fuer die Anzeige.
    public class RegKarte {
        public string Id = "", Art = "", Titel = "", Von = "", Datum = "", Ort = "", Kern = "", Text = "";
        public long Ticks;
        public string Beschriftung() {
            // The date suffix is empty when Datum is empty, so labels never end in a dangling
            // comma.
            string ze = Datum.Length > 0 ? ", " + Datum : "";
            if (Art == "mail") return "Mail von " + Von + ze + ": " + Titel;
            if (Art == "fund") return "Fundzettel (schon einmal beantwortet" + ze + "): " + Titel;
            return "Dokument " + Titel + (Von.Length > 0 ? " (" + Von + ")" : "") + ze;
        }
    }
}
