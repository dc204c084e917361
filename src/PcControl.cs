using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Spirit operates the PC (MCP tool spirit_pc) after a red approval; the grant is kept in the vault.
    public static class PcControl
    {
        public static Dictionary<string, object> McpDef() { throw new NotImplementedException(); }
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static void Grant(Dictionary<string, object> cfg, string vaultDir) { throw new NotImplementedException(); }       // 10 minutes
        public static void GrantToday(Dictionary<string, object> cfg, string vaultDir) { throw new NotImplementedException(); }  // until 23:59
        public static void Revoke(Dictionary<string, object> cfg, string vaultDir) { throw new NotImplementedException(); }
        public static bool Active(string vaultDir) { throw new NotImplementedException(); }                                     // cheap: 2-s UI timer
        public static DateTime AllowedUntil(string vaultDir) { throw new NotImplementedException(); }
    }
}
