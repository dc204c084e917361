/*
 * Holds one generator's settings as public fields whose string values all start non-null.
 */
namespace ZenvaTra
{
    public class Generator
    {
        public override string ToString()
        {
            // Returns the empty string when Name has not been set.
            return this.Name;
        }

        public string Id = "";

        public string Name = "";

        public string Kind = "image";

        public string Engine = "";

        public string Param = "";

        public bool Paid;

        public string Note = "";
    }
}
