/*
 * Plain mutable record for one inbox entry; every string field starts empty and When takes local
 * time at construction.
 */
namespace ZenvaTra {
    public class InboxItem
    {
        public string Id = "";
        public string Text = "";
        public string Title = "";
        public string Cat = "";
        public string Path = "";
        public string Diary = "";
        public string Source = "";
        public string SourceFile = "";
        public System.DateTime When = System.DateTime.Now;
    }
}
