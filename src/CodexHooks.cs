using System;
using System.IO;
using System.Text;

/// <summary>
/// Manages the machine-wide Codex requirements.toml for the TelsalinAI agent.
///
/// The file registers the agent's hook client (shipped under &lt;installDir&gt;\hooks) for
/// PreToolUse, PermissionRequest, UserPromptSubmit and PostToolUse (Bash output), with
/// managed_dir and windows_managed_dir both pointing at that machine-wide hooks directory.
///
/// Install/Remove act on the whole machine. The uninstaller only removes the file if it still
/// carries the TelsalinAI ownership marker, so it never deletes an unrelated requirements.toml --
/// and it restores any pre-existing one we backed up.
/// </summary>
internal static class CodexHooks
{
    const string OwnerMarker = "_owner = quilrai-managed";
    const string CodexClientName = "quilrai-codex-hook-client.exe";

    /// <summary>Machine-wide Codex requirements file under the common application data folder.</summary>
    static string RequirementsPath()
    {
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(programData)) programData = "C:\\ProgramData";
        return Path.Combine(programData, "OpenAI\\Codex\\requirements.toml");
    }

    /// <summary>Sibling we move a pre-existing (non-Telsalin) requirements.toml to so the uninstaller
    /// can put it back.</summary>
    static string BackupPath()
    {
        return RequirementsPath() + ".pre-quilrai";
    }

    /// <summary>Write the managed hooks requirements.toml. installDir is the
    /// machine-wide TelsalinAI install dir (not a per-user home).</summary>
    public static void ApplyManaged(string installDir, Action<string> log)
    {
        string hooks = Path.Combine(installDir, "hooks");
        // The client ships inside the install directory under hooks\.
        string client = Path.Combine(hooks, CodexClientName);
        if (!File.Exists(client))
        {
            log("Codex: " + CodexClientName + " not present under " + hooks + " -- skipping managed requirements.toml.");
            return;
        }

        string reqPath = RequirementsPath();
        try
        {
            // If an existing requirements.toml is NOT ours, back it up once before overwriting.
            if (File.Exists(reqPath) && !IsOurs(reqPath))
            {
                string backup = BackupPath();
                if (!File.Exists(backup))
                {
                    File.Copy(reqPath, backup, false);
                    log("Codex: backed up pre-existing requirements.toml -> " + backup);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(reqPath));
            File.WriteAllText(reqPath, BuildToml(hooks, client), new UTF8Encoding(false));
            log("Codex: wrote managed requirements.toml -> " + reqPath + " (managed_dir=" + hooks + ").");
        }
        catch (Exception ex)
        {
            log("WARN: Codex requirements.toml write failed: " + ex.Message);
        }
    }

    /// <summary>Remove the managed file, but only if it carries OUR marker, then restore any
    /// pre-existing requirements.toml we moved aside.</summary>
    public static void RemoveManaged(Action<string> log)
    {
        string reqPath = RequirementsPath();
        try
        {
            if (!File.Exists(reqPath))
            {
                log("Codex: no requirements.toml at " + reqPath + " -- nothing to remove.");
            }
            else
            {
                if (!IsOurs(reqPath))
                {
                    log("Codex: requirements.toml at " + reqPath + " is not Telsalin-owned -- left untouched.");
                    return;
                }
                File.Delete(reqPath);
                log("Codex: removed managed requirements.toml: " + reqPath);
            }

            string backup = BackupPath();
            if (File.Exists(backup))
            {
                File.Copy(backup, reqPath, true);
                File.Delete(backup);
                log("Codex: restored pre-existing requirements.toml from " + backup);
            }
        }
        catch (Exception ex)
        {
            log("WARN: Codex requirements.toml removal failed: " + ex.Message);
        }
    }

    static bool IsOurs(string path)
    {
        try
        {
            return File.ReadAllText(path).IndexOf(OwnerMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Literal string: single-quoted, single quotes stripped. Used for plain literals
    /// (managed_dir). Commands go through LitCmd.
    /// </summary>
    static string Lit(string s)
    {
        return "'" + (s ?? "").Replace("'", "") + "'";
    }

    /// <summary>
    /// Command literal: single-quoted, single quotes stripped, and each space written as
    /// a backtick-escaped space.
    /// </summary>
    static string LitCmd(string s)
    {
        return "'" + (s ?? "").Replace("'", "").Replace(" ", "` ") + "'";
    }

    static string BuildToml(string hooksDir, string client)
    {
        string dir = Lit(hooksDir);
        string cmd = LitCmd(client);
        // Hooks: PreToolUse and PermissionRequest for every tool, UserPromptSubmit for prompts,
        // PostToolUse for Bash command output.
        StringBuilder sb = new StringBuilder();
        sb.Append("# Telsalin-managed hooks for OpenAI Codex.\r\n");
        sb.Append("# " + OwnerMarker + "\r\n");
        sb.Append("# DO NOT EDIT: written by the TelsalinAI agent installer/updater. Removed on\r\n");
        sb.Append("# uninstall. Trust rule -> command_windows MUST live under windows_managed_dir,\r\n");
        sb.Append("# so both point at the machine-wide install path (NOT a per-user home).\r\n");
        sb.Append("\r\n");

        sb.Append("[features]\r\n");
        sb.Append("hooks = true\r\n\r\n");

        sb.Append("[hooks]\r\n");
        sb.Append("managed_dir = " + dir + "\r\n");
        sb.Append("windows_managed_dir = " + dir + "\r\n\r\n");

        AppendHook(sb, "PreToolUse", ".*", cmd, "Telsalin scanning tool call");
        AppendHook(sb, "PermissionRequest", ".*", cmd, "Telsalin checking permission");
        AppendHook(sb, "UserPromptSubmit", null, cmd, "Telsalin scanning prompt");
        AppendHook(sb, "PostToolUse", "^Bash$", cmd, "Telsalin scanning command output");
        return sb.ToString();
    }

    /// <summary>Emit one command hook. command and command_windows both carry the client.</summary>
    static void AppendHook(StringBuilder sb, string evt, string matcher, string cmd, string status)
    {
        sb.Append("[[hooks." + evt + "]]\r\n");
        if (matcher != null)
        {
            sb.Append("matcher = \"" + matcher + "\"\r\n");
        }
        sb.Append("\r\n");
        sb.Append("[[hooks." + evt + ".hooks]]\r\n");
        sb.Append("type = \"command\"\r\n");
        sb.Append("command = " + cmd + "\r\n");
        sb.Append("command_windows = " + cmd + "\r\n");
        sb.Append("timeout = 30\r\n");
        sb.Append("statusMessage = \"" + status + "\"\r\n");
        sb.Append("\r\n");
    }
}
