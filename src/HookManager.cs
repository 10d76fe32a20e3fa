/*
 * Wires a hook-client executable into each local user profile's .cursor\hooks.json and
 * .claude\settings.json, removes those entries again, and copies a scripts folder into each
 * profile. The public entry points walk the folders from EnumerateUserProfiles. For each profile
 * they load the JSON as nested dictionaries and lists, drop entries whose "_owner" matches
 * OwnerTag, insert fresh entries at the head of each event list, and write the result back
 * pretty-printed. Per-profile exceptions are caught and sent to the caller's log delegate, so one
 * bad profile does not stop the rest. The only shared state is the constant tag and the event
 * tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Writes and removes per-user hook entries for Cursor (.cursor\hooks.json)
/// and Claude Code (.claude\settings.json). Entries we own are tagged with
/// "_owner" so they can be replaced or stripped without touching the user's
/// own hooks.
/// </summary>
internal static class HookManager
{
    /// <summary>
    /// Written into each owned entry's "_owner" key, and StripOwned compares against it ignoring
    /// case. DeployUserScripts also uses it as the folder name under each profile.
    /// </summary>
    private const string OwnerTag = "quilrai";

    /// <summary>
    /// Event keys in hooks.json that receive an owned entry, processed in this order by
    /// ApplyCursorForProfile.
    /// </summary>
    private static readonly string[] CursorEvents = new string[]
    {
        "preToolUse",
        "beforeSubmitPrompt",
        "beforeReadFile",
        "beforeShellExecution",
        "beforeMCPExecution"
    };

    /// <summary>
    /// Events in this set also get "failClosed": true on their owned entry. A name here that is not
    /// in CursorEvents has no effect.
    /// </summary>
    private static readonly HashSet<string> CursorFailClosedEvents = new HashSet<string>
    {
        "preToolUse",
        "beforeMCPExecution"
    };

    // Value is true when the event entry needs a "*" matcher.
    private static readonly KeyValuePair<string, bool>[] ClaudeEvents = new KeyValuePair<string, bool>[]
    {
        new KeyValuePair<string, bool>("PreToolUse", true),
        new KeyValuePair<string, bool>("PermissionRequest", true),
        new KeyValuePair<string, bool>("UserPromptSubmit", false)
    };

    /// <summary>
    /// All profiles are skipped when neither client executable exists. Otherwise each tool is wired
    /// only if its own executable is present, so with only the first client present no
    /// settings.json is touched.
    /// </summary>
    public static void ApplyAllUsers(string installDir, Action<string> log)
    {
        string cursorClient = Path.Combine(installDir, "hooks\\quilrai-hook-client.exe");
        string claudeClient = Path.Combine(installDir, "hooks\\quilrai-claude-hook-client.exe");
        bool hasCursorClient = File.Exists(cursorClient);
        bool hasClaudeClient = File.Exists(claudeClient);
        if (!hasCursorClient && !hasClaudeClient)
        {
            log("Hooks: no hook-client binaries under " + Path.Combine(installDir, "hooks") + " -- skipping per-user wiring.");
            return;
        }

        int scanned = 0;
        int cursorWritten = 0;
        int claudeWritten = 0;
        foreach (string profileDir in EnumerateUserProfiles(log))
        {
            scanned++;
            // One try covers both steps, so an exception while writing hooks.json skips the
            // settings.json step for that profile. The profile is still counted as scanned.
            try
            {
                if (hasCursorClient && ApplyCursorForProfile(profileDir, cursorClient, log))
                {
                    cursorWritten++;
                }
                if (hasClaudeClient && ApplyClaudeForProfile(profileDir, claudeClient, log))
                {
                    claudeWritten++;
                }
            }
            catch (Exception ex)
            {
                log("WARN: hook wiring failed for profile '" + profileDir + "': " + ex.Message);
            }
        }
        // The counts are profiles whose file was written, not entries. A profile lacking the
        // .cursor or .claude folder is scanned but not counted.
        log("Hooks: scanned " + scanned + " user profile(s); wrote Cursor=" + cursorWritten + ", Claude=" + claudeWritten + ".");
    }

    /// <summary>
    /// Needs no install directory, because removal depends only on the "_owner" tag. It therefore
    /// works even after the executables are gone.
    /// </summary>
    public static void RemoveAllUsers(Action<string> log)
    {
        int scanned = 0;
        int cursorCleaned = 0;
        int claudeCleaned = 0;
        foreach (string profileDir in EnumerateUserProfiles(log))
        {
            scanned++;
            try
            {
                if (RemoveCursorForProfile(profileDir, log))
                {
                    cursorCleaned++;
                }
                if (RemoveClaudeForProfile(profileDir, log))
                {
                    claudeCleaned++;
                }
            }
            catch (Exception ex)
            {
                log("WARN: hook removal failed for profile '" + profileDir + "': " + ex.Message);
            }
        }
        log("Hooks: scanned " + scanned + " user profile(s); cleaned Cursor=" + cursorCleaned + ", Claude=" + claudeCleaned + ".");
    }

    /// <summary>
    /// This is a lazy iterator: nothing runs, including the not-found log line, until the caller
    /// starts enumerating, and the directory listing is taken at that point.
    /// </summary>
    public static IEnumerable<string> EnumerateUserProfiles(Action<string> log)
    {
        string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        // Falls back to "C:" when SystemDrive is unset or empty, which gives C:\Users.
        if (string.IsNullOrEmpty(systemDrive))
        {
            systemDrive = "C:";
        }
        string usersRoot = systemDrive + "\\Users";
        if (!Directory.Exists(usersRoot))
        {
            log("Hooks: " + usersRoot + " not found -- nothing to do.");
            yield break;
        }

        // Built-in and shared profile folders are skipped by name, ignoring case, and so is any
        // folder whose name starts with a dot.
        HashSet<string> skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        skipped.Add("Default");
        skipped.Add("Default User");
        skipped.Add("Public");
        skipped.Add("All Users");
        skipped.Add("WDAGUtilityAccount");

        foreach (string profileDir in Directory.GetDirectories(usersRoot))
        {
            string name = Path.GetFileName(profileDir);
            if (skipped.Contains(name) || name.StartsWith("."))
            {
                continue;
            }
            yield return profileDir;
        }
    }

    /// <summary>
    /// Copies the install's hooks\scripts tree into &lt;profile&gt;\&lt;OwnerTag&gt;\scripts for
    /// every profile, overwriting files of the same name. Unlike the hook wiring, it does not check
    /// whether either tool's folder exists in the profile.
    /// </summary>
    public static void DeployUserScripts(string installDir, Action<string> log)
    {
        string sourceDir = Path.Combine(installDir, "hooks", "scripts");
        if (!Directory.Exists(sourceDir))
        {
            log("Scripts: source folder not present at " + sourceDir + " -- skipping per-user deploy.");
            return;
        }

        int deployed = 0;
        int scanned = 0;
        foreach (string profileDir in EnumerateUserProfiles(log))
        {
            scanned++;
            string destination = Path.Combine(profileDir, OwnerTag, "scripts");
            try
            {
                CopyDirContents(sourceDir, destination);
                log("Scripts: deployed -> " + destination);
                deployed++;
            }
            catch (Exception ex)
            {
                log("WARN: could not deploy scripts to " + destination + ": " + ex.Message);
            }
        }
        log("Scripts: scanned " + scanned + " profile(s), deployed to " + deployed + ".");
    }

    /// <summary>
    /// Recreates the subfolder tree under dest before copying, so File.Copy always has a target
    /// folder. Each file is then copied with overwrite on, and its target path is made by replacing
    /// the src text in its path with dest.
    /// </summary>
    private static void CopyDirContents(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(src, dest));
        }
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(src, dest), true);
        }
    }

    /// <summary>
    /// Returns true only when hooks.json was written. A profile without a .cursor folder is left
    /// alone, so no folder is created for a tool that is not set up there.
    /// </summary>
    private static bool ApplyCursorForProfile(string profileDir, string clientPath, Action<string> log)
    {
        string cursorDir = Path.Combine(profileDir, ".cursor");
        if (!Directory.Exists(cursorDir))
        {
            return false;
        }

        string hooksFile = Path.Combine(cursorDir, "hooks.json");
        // A missing or blank file becomes an empty object. An unparsable or unreadable one is left
        // as it is, and the profile is not counted.
        Dictionary<string, object> root = LoadJsonObject(hooksFile);
        if (root == null)
        {
            log("WARN: could not read " + hooksFile + " as a JSON object -- left untouched.");
            return false;
        }
        // An existing "version" value is kept as it is; 1 is set only when the key is absent.
        if (!root.ContainsKey("version"))
        {
            root["version"] = 1;
        }

        // If "hooks" holds something other than an object, GetOrCreateDict replaces it with a new
        // empty object.
        Dictionary<string, object> hooks = GetOrCreateDict(root, "hooks");
        foreach (string eventName in CursorEvents)
        {
            // Stripping before inserting makes reruns replace rather than stack entries:
            // [userEntry, oldOwned] becomes [userEntry], then [newOwned, userEntry]. A non-list
            // value under the event key is replaced by an empty list.
            List<object> entries = StripOwned(GetOrCreateList(hooks, eventName));
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                { "command", clientPath },
                { "_owner", OwnerTag }
            };
            if (CursorFailClosedEvents.Contains(eventName))
            {
                entry["failClosed"] = true;
            }
            entries.Insert(0, entry);
            // Stored back because StripOwned returns a new list, so without this the edit would
            // never reach root.
            hooks[eventName] = entries;
        }

        WriteJsonObject(hooksFile, root);
        log("Hooks: wrote Cursor entries for " + Path.GetFileName(profileDir) + " -> " + hooksFile);
        return true;
    }

    /// <summary>
    /// Returns true only when at least one owned entry was removed. A file with nothing owned is
    /// not rewritten, so its existing formatting is kept.
    /// </summary>
    private static bool RemoveCursorForProfile(string profileDir, Action<string> log)
    {
        string hooksFile = Path.Combine(profileDir, ".cursor", "hooks.json");
        if (!File.Exists(hooksFile))
        {
            return false;
        }
        Dictionary<string, object> root = LoadJsonObject(hooksFile);
        if (root == null)
        {
            return false;
        }
        Dictionary<string, object> hooks = GetDict(root, "hooks");
        if (hooks == null)
        {
            return false;
        }
        if (!StripOwnedFromEventMap(hooks))
        {
            return false;
        }
        // StripOwnedFromEventMap has already dropped event keys left empty; here an empty "hooks"
        // object is dropped as well.
        if (hooks.Count == 0)
        {
            root.Remove("hooks");
        }
        // If nothing but "version" remains, the key ApplyCursorForProfile may have added, the file
        // is deleted rather than left as a stub. An empty root counts too.
        if (OnlyHasKeys(root, "version"))
        {
            TryDelete(hooksFile);
        }
        else
        {
            WriteJsonObject(hooksFile, root);
        }
        log("Hooks: removed Telsalin Cursor entries for " + Path.GetFileName(profileDir));
        return true;
    }

    /// <summary>
    /// Follows the same flow as ApplyCursorForProfile, but no version key is added. Each owned
    /// entry wraps the command in a nested "hooks" list of {"type":"command","command":path}
    /// objects.
    /// </summary>
    private static bool ApplyClaudeForProfile(string profileDir, string clientPath, Action<string> log)
    {
        string claudeDir = Path.Combine(profileDir, ".claude");
        if (!Directory.Exists(claudeDir))
        {
            return false;
        }

        string settingsFile = Path.Combine(claudeDir, "settings.json");
        Dictionary<string, object> root = LoadJsonObject(settingsFile);
        if (root == null)
        {
            log("WARN: could not read " + settingsFile + " as a JSON object -- left untouched.");
            return false;
        }
        Dictionary<string, object> hooks = GetOrCreateDict(root, "hooks");
        foreach (KeyValuePair<string, bool> claudeEvent in ClaudeEvents)
        {
            string eventName = claudeEvent.Key;
            bool needsMatcher = claudeEvent.Value;
            List<object> entries = StripOwned(GetOrCreateList(hooks, eventName));
            List<object> commands = new List<object>
            {
                new Dictionary<string, object>
                {
                    { "type", "command" },
                    { "command", clientPath }
                }
            };
            Dictionary<string, object> entry = new Dictionary<string, object>();
            // Per ClaudeEvents, PreToolUse and PermissionRequest get "matcher": "*", while
            // UserPromptSubmit gets no matcher.
            if (needsMatcher)
            {
                entry["matcher"] = "*";
            }
            entry["hooks"] = commands;
            entry["_owner"] = OwnerTag;
            entries.Insert(0, entry);
            hooks[eventName] = entries;
        }

        WriteJsonObject(settingsFile, root);
        log("Hooks: wrote Claude Code entries for " + Path.GetFileName(profileDir) + " -> " + settingsFile);
        return true;
    }

    private static bool RemoveClaudeForProfile(string profileDir, Action<string> log)
    {
        string settingsFile = Path.Combine(profileDir, ".claude", "settings.json");
        if (!File.Exists(settingsFile))
        {
            return false;
        }
        Dictionary<string, object> root = LoadJsonObject(settingsFile);
        if (root == null)
        {
            return false;
        }
        Dictionary<string, object> hooks = GetDict(root, "hooks");
        if (hooks == null)
        {
            return false;
        }
        if (!StripOwnedFromEventMap(hooks))
        {
            return false;
        }
        if (hooks.Count == 0)
        {
            root.Remove("hooks");
        }
        // The file is deleted only when root is fully empty after removal. Any other remaining key
        // keeps the file, and it is rewritten.
        if (root.Count == 0)
        {
            TryDelete(settingsFile);
        }
        else
        {
            WriteJsonObject(settingsFile, root);
        }
        log("Hooks: removed Telsalin Claude Code entries for " + Path.GetFileName(profileDir));
        return true;
    }

    /// <summary>
    /// Walks every key in the map, not only the known event names, so owned entries under any event
    /// are removed. Keys are copied to a list first because the loop removes and reassigns values,
    /// which cannot be done while enumerating the dictionary itself. Non-array values are skipped
    /// untouched. Returns whether any entry was dropped; a key whose list was already empty is
    /// removed without setting changed.
    /// </summary>
    private static bool StripOwnedFromEventMap(Dictionary<string, object> events)
    {
        bool changed = false;
        List<string> eventNames = new List<string>(events.Keys);
        foreach (string eventName in eventNames)
        {
            List<object> entries = AsList(events[eventName]);
            if (entries == null)
            {
                continue;
            }
            int before = entries.Count;
            entries = StripOwned(entries);
            if (entries.Count != before)
            {
                changed = true;
            }
            if (entries.Count == 0)
            {
                events.Remove(eventName);
            }
            else
            {
                events[eventName] = entries;
            }
        }
        return changed;
    }

    /// <summary>
    /// Keeps every item that is not an object, has no "_owner", has a null owner, or whose owner
    /// text differs from OwnerTag ignoring case. Kept items stay in their order, and the input list
    /// itself is not modified.
    /// </summary>
    private static List<object> StripOwned(List<object> arr)
    {
        List<object> kept = new List<object>(arr.Count);
        foreach (object item in arr)
        {
            Dictionary<string, object> entry = item as Dictionary<string, object>;
            object owner;
            if (entry == null
                || !entry.TryGetValue("_owner", out owner)
                || owner == null
                || !string.Equals(owner.ToString(), OwnerTag, StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(item);
            }
        }
        return kept;
    }

    private static Dictionary<string, object> GetOrCreateDict(Dictionary<string, object> parent, string key)
    {
        Dictionary<string, object> existing = GetDict(parent, key);
        if (existing != null)
        {
            return existing;
        }
        Dictionary<string, object> created = new Dictionary<string, object>();
        parent[key] = created;
        return created;
    }

    /// <summary>
    /// Returns null both when the key is missing and when its value is not an object, so callers
    /// cannot tell those cases apart.
    /// </summary>
    private static Dictionary<string, object> GetDict(Dictionary<string, object> parent, string key)
    {
        object value;
        if (!parent.TryGetValue(key, out value))
        {
            return null;
        }
        return value as Dictionary<string, object>;
    }

    /// <summary>
    /// A missing key, or a value AsList cannot read, is overwritten in parent with a new empty
    /// list.
    /// </summary>
    private static List<object> GetOrCreateList(Dictionary<string, object> parent, string key)
    {
        object value;
        if (parent.TryGetValue(key, out value))
        {
            List<object> existing = AsList(value);
            if (existing != null)
            {
                return existing;
            }
        }
        List<object> created = new List<object>();
        parent[key] = created;
        return created;
    }

    /// <summary>
    /// Normalizes the deserializer's array shapes to a List&lt;object&gt;. A List&lt;object&gt; is
    /// returned as the same instance, while object[] and ArrayList are copied into a new list.
    /// Changes to a copy reach the parent only once it is stored back. Any other value, including
    /// null, gives null.
    /// </summary>
    private static List<object> AsList(object value)
    {
        if (value == null)
        {
            return null;
        }
        List<object> list = value as List<object>;
        if (list != null)
        {
            return list;
        }
        object[] array = value as object[];
        if (array != null)
        {
            return new List<object>(array);
        }
        System.Collections.ArrayList arrayList = value as System.Collections.ArrayList;
        if (arrayList != null)
        {
            return new List<object>(arrayList.ToArray());
        }
        return null;
    }

    /// <summary>
    /// Checks, ignoring case, that every key of dict is in allowed; a null or empty dict returns
    /// true.
    /// </summary>
    private static bool OnlyHasKeys(Dictionary<string, object> dict, params string[] allowed)
    {
        if (dict == null)
        {
            return true;
        }
        HashSet<string> allowedKeys = new HashSet<string>(allowed, StringComparer.OrdinalIgnoreCase);
        foreach (string key in dict.Keys)
        {
            if (!allowedKeys.Contains(key))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Any exception from the delete is swallowed, and the callers still log and count the profile
    /// as cleaned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing or blank file gives an empty object; null means the file could not be read or
    /// parsed as an object.
    /// </summary>
    private static Dictionary<string, object> LoadJsonObject(string path)
    {
        if (!File.Exists(path))
        {
            return new Dictionary<string, object>();
        }
        try
        {
            // The file is read as UTF-8. Any exception from reading or parsing gives null,
            // including JSON whose top level is an array.
            string raw = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new Dictionary<string, object>();
            }
            // MaxJsonLength is raised to int.MaxValue so the serializer's default length limit
            // does not reject large files.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Deserialize<Dictionary<string, object>>(raw);
        }
        catch
        {
            return null;
        }
    }

    private static void WriteJsonObject(string path, Dictionary<string, object> obj)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = int.MaxValue;
        string json = PrettyPrint(serializer.Serialize(obj));
        // CreateDirectory does nothing when the folder already exists. UTF8Encoding(false) writes
        // the file without a byte order mark.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json, new UTF8Encoding(false));
    }

    /// <summary>
    /// Re-indents the serializer's single-line output with two spaces per nesting level. A newline
    /// follows each opening bracket and each comma and comes before each closing bracket, and ':'
    /// becomes ': '. For example, {"a":[1,2]} becomes {, then   "a": [, then     1, and     2 on
    /// their own lines, then   ] and finally }.
    /// </summary>
    private static string PrettyPrint(string compact)
    {
        StringBuilder sb = new StringBuilder(compact.Length + 128);
        int depth = 0;
        bool inString = false;
        bool escaped = false;
        for (int i = 0; i < compact.Length; i++)
        {
            char c = compact[i];
            // Characters inside a string literal are copied unchanged. A backslash marks the next
            // character as escaped, so an escaped quote does not end the string or cause brackets
            // in it to be indented.
            if (inString)
            {
                sb.Append(c);
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    sb.Append(c);
                    break;
                case ',':
                    sb.Append(c).Append('\n').Append(' ', depth * 2);
                    break;
                case '[':
                case '{':
                    sb.Append(c);
                    depth++;
                    sb.Append('\n').Append(' ', depth * 2);
                    break;
                case ']':
                case '}':
                    // The depth is lowered before the newline is written, so a closing bracket
                    // lines up with the line that opened it.
                    depth--;
                    sb.Append('\n').Append(' ', depth * 2).Append(c);
                    break;
                case ':':
                    sb.Append(": ");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
