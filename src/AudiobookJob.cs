/*
 * Holds one audiobook job's request settings and progress as plain mutable fields, so a new job
 * defaults to a fifteen-minute sleep kind with music.
 */
using System;

namespace ZenvaTra {
    // One audiobook background job and its live progress.
    public class AudiobookJob {
        public string Id = "";
        public string Topic = "";
        public string Kind = "sleep";
        public int Minutes = 15;
        public string Voice = "";
        public bool Music = true;
        public string State = "";
        public int Pct;
        public int Sources;
        public bool Done;
        public bool Diary;
        public string File = "";
        public string Error = "";
        public string Title = "";
        /// <summary>
        /// Defaults to local clock time at the moment the object is constructed.
        /// </summary>
        public DateTime Started = DateTime.Now;
    }
}
