using System;
using System.Collections.Generic;
using System.IO;

namespace ZenvaTra
{
    // Story text -> scene table for the video pipeline (MCP tool spirit_story_table); the table
    // itself is StudioPack's job.
    public static class StoryMode
    {
        /// <summary>
        /// No field is required; Execute falls back from story to file.
        /// </summary>
        public static Dictionary<string, object> McpDef()
        {
            var props = new Dictionary<string, object> {
                { "story", new Dictionary<string, object> { { "type", "string" }, { "description", "The story text" } } },
                { "file", new Dictionary<string, object> { { "type", "string" }, { "description", "Or a text file in the vault with the story" } } },
                { "project", new Dictionary<string, object> { { "type", "string" }, { "description", "Project name" } } },
                { "auto", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Start the video pipeline afterwards" } } } };
            return new Dictionary<string, object> {
                { "name", "spirit_story_table" },
                { "description", "Turns a story into the scene table (Excel) of the video pipeline: spoken text, 3 image prompts, sounds, camera and music per scene (GELB)." },
                { "inputSchema", new Dictionary<string, object> { { "type", "object" }, { "properties", props } } } };
        }

        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            // null means the tool name is not this class's.
            if (tool != "spirit_story_table") return null;
            var r = new Dictionary<string, object> { { "tier", "GELB" } };
            string story = BrainRouter.S(args, "story"), file = BrainRouter.S(args, "file");
            if (story.Trim().Length == 0 && file.Length > 0)
            {
                // The file goes through the spirit_read_file tool; if it fails, that tool's result
                // is returned unchanged.
                var lies = CoreGuard.ExecuteTool("spirit_read_file", new Dictionary<string, object> { { "path", file } }, vaultDir, cfg);
                if (!(lies.ContainsKey("ok") && Convert.ToBoolean(lies["ok"]))) return lies;
                story = BrainRouter.S(lies, "content");
            }
            string err;
            // auto counts only when its text is "true", in any case.
            string tab = Run(story, BrainRouter.S(args, "project"), BrainRouter.S(args, "auto").ToLowerInvariant() == "true", vaultDir, cfg, null, out err);
            r["ok"] = tab != null;
            if (tab == null) r["error"] = err; else { r["file"] = tab; r["message"] = Lang.T("Table ready: ", "Tabelle fertig: ") + Path.GetFileName(tab); }
            return r;
        }

        public static string Run(string story, string project, bool autoStart, string vaultDir, Dictionary<string, object> cfg, Action<string> progress, out string err)
        {
            err = null;
            var rows = new List<string>();
            string tab = StudioPack.Tabelle(vaultDir, project, story, progress, rows);
            // Tabelle puts the error in rows[0]; "" if it left rows empty.
            if (tab == null) { err = rows.Count > 0 ? rows[0] : ""; return null; }
            // rows holds one entry per scene here; an audit failure is ignored.
            try { CoreGuard.AuditLog(vaultDir, "GELB", "spirit_story_table", Path.GetFileName(tab) + " (" + rows.Count + ")"); } catch { }
            if (autoStart)
            {
                StudioPipeline p = Studio.Find(vaultDir, StudioPack.VideoPipeId);
                // The pipeline starts only if it exists; its returned text goes to progress when
                // both are set.
                if (p != null) { string s = Studio.Start(vaultDir, p, -1); if (progress != null && s != null) progress(s); }
            }
            return tab;
        }
    }
}
