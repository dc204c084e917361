/*
 * Creates or overwrites the desktop shortcut through the WScript.Shell COM object, using
 * late-bound reflection calls instead of an interop assembly. Every failure is swallowed, so
 * callers can run this on each start without checks.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZenvaTra {
    public static class ShortcutMaker {
        /// Create or refresh "AI Spirit.lnk" on the desktop (launcher icon, not the raw .exe).
        public static void EnsureDesktop(string exePath) {
            try {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AI Spirit.lnk");
                // Returns null when the ProgID is not registered, and the method then does
                // nothing.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object o = Activator.CreateInstance(t);
                // CreateShortcut opens an existing .lnk at this path, so the properties set below
                // overwrite it.
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, o, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exePath });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exePath) });
                // ",0" selects the first icon embedded in the executable.
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exePath + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "AI Spirit - Spirit Core Engine" });
                // Nothing is written to disk until Save is called.
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            } catch { }
        }
    }
}
