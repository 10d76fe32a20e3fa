using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

/// <summary>
/// Manages the WinINET/System proxy AutoConfigURL (PAC) across ALL user profiles and the
/// Default user template, so the tenant PAC applies to every browser on the machine.
///
/// Mechanism per user profile NTUSER.DAT:
///   - Hive loaded under HKU\&lt;SID&gt;  OR  mounted via `reg load` under
///     HKEY_USERS\TelsalinAIPac_&lt;rand&gt; (signed-out users).
///   - Writes "AutoConfigURL" (REG_SZ) under
///     Software\Microsoft\Windows\CurrentVersion\Internet Settings
///   - ALSO sets/clears the 0x08 "use automatic configuration script" bit in
///     DefaultConnectionSettings + SavedLegacySettings.
///
/// On removal only an AutoConfigURL containing "telsalin" is deleted; any other PAC is left
/// untouched.
/// </summary>
internal static class PacProxy
{
    const string InternetSettingsSubPath =
        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    const string ConnectionsSubPath = InternetSettingsSubPath + @"\Connections";

    const byte FLAG_PAC_SCRIPT = 0x08;  // bit within flags byte (offset 8) of the binary blob

    /// <summary>
    /// Apply the PAC across every existing user profile + the Default template.
    /// </summary>
    public static void ApplyAllUsers(string pacUrl, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(pacUrl))
        {
            log("PAC: no URL configured -- skipping apply.");
            return;
        }
        pacUrl = pacUrl.Trim();

        int applied = 0, failed = 0, total = 0;

        // Each profile is handled inside its own try so one bad hive does not stop the others.
        foreach (string profile in HookManager.EnumerateUserProfiles(log))
        {
            total++;
            try
            {
                if (ApplyToProfile(profile, pacUrl, log)) applied++;
            }
            catch (Exception ex)
            {
                failed++;
                log("PAC: WARN apply to " + profile + ": " + ex.Message);
            }
        }

        // Default user template -> affects all FUTURE profiles.
        try
        {
            string defaultDir = DefaultProfileDir();
            if (defaultDir != null && Directory.Exists(defaultDir))
            {
                if (ApplyToProfile(defaultDir, pacUrl, log)) applied++;
                // total counts the Default template only when its directory exists; if
                // ApplyToProfile throws, total is not incremented and failed is not either.
                total++;
            }
        }
        catch (Exception ex)
        {
            log("PAC: WARN default profile apply: " + ex.Message);
        }

        log("PAC: applied to " + applied + "/" + total + " profile(s) (failed=" + failed + ") -> " + pacUrl);
    }

    /// <summary>
    /// Remove the Telsalin AutoConfigURL across every existing user profile + the Default template.
    /// Only values containing "telsalin" are removed; a third-party PAC is left alone.
    /// </summary>
    public static void RemoveAllUsers(Action<string> log)
    {
        int removed = 0, failed = 0, total = 0;

        foreach (string profile in HookManager.EnumerateUserProfiles(log))
        {
            total++;
            try
            {
                if (RemoveFromProfile(profile, log)) removed++;
            }
            catch (Exception ex)
            {
                failed++;
                log("PAC: WARN remove from " + profile + ": " + ex.Message);
            }
        }

        try
        {
            string defaultDir = DefaultProfileDir();
            if (defaultDir != null && Directory.Exists(defaultDir))
            {
                if (RemoveFromProfile(defaultDir, log)) removed++;
                // Same rule as on apply: the template adds to total only when the call returns,
                // and a throw is logged but not added to failed.
                total++;
            }
        }
        catch (Exception ex)
        {
            log("PAC: WARN default profile remove: " + ex.Message);
        }

        log("PAC: removed AutoConfigURL from " + removed + "/" + total + " profile(s) (failed=" + failed + ").");
    }

    // -------------------------------------------------------------------------

    static bool ApplyToProfile(string profile, string pacUrl, Action<string> log)
    {
        string hive = Path.Combine(profile, "NTUSER.DAT");
        // A profile with no hive file is skipped and counted in total but in neither applied nor
        // failed.
        if (!File.Exists(hive)) { log("PAC: no NTUSER.DAT in " + profile + " -- skipping."); return false; }

        string sid = TryGetSidForProfile(profile);
        if (sid != null && IsHiveLoaded(sid))
        {
            return WriteAutoConfigUrl(@"HKEY_USERS\" + sid, pacUrl, profile, log);
        }

        // A fresh random name per call keeps concurrent or leftover mounts from colliding; twelve
        // hex digits of the GUID are used.
        string tempKey = "TelsalinAIPac_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // reg load fails when the hive file is locked, which is the case for a signed-in user
        // whose hive is already mounted; that case is handled above through HKU\<SID>.
        if (RunReg("load \"HKU\\" + tempKey + "\" \"" + hive + "\"", log) != 0)
        {
            log("PAC: reg load failed for " + hive + " -- skipping.");
            return false;
        }
        try
        {
            return WriteAutoConfigUrl(@"HKEY_USERS\" + tempKey, pacUrl, profile, log);
        }
        finally
        {
            // Give handles time to release before unload.
            try { System.Threading.Thread.Sleep(150); } catch { }
            // Runs even when the write throws, so a mounted hive is not left attached under HKU.
            UnloadHive(tempKey, log);
        }
    }

    static bool RemoveFromProfile(string profile, Action<string> log)
    {
        string hive = Path.Combine(profile, "NTUSER.DAT");
        if (!File.Exists(hive)) return false;

        string sid = TryGetSidForProfile(profile);
        if (sid != null && IsHiveLoaded(sid))
        {
            return DeleteAutoConfigUrl(@"HKEY_USERS\" + sid, profile, log);
        }

        string tempKey = "TelsalinAIPac_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // Unlike apply, a load failure here is not logged beyond what RunReg logs itself.
        if (RunReg("load \"HKU\\" + tempKey + "\" \"" + hive + "\"", log) != 0) return false;
        try
        {
            return DeleteAutoConfigUrl(@"HKEY_USERS\" + tempKey, profile, log);
        }
        finally
        {
            try { System.Threading.Thread.Sleep(150); } catch { }
            UnloadHive(tempKey, log);
        }
    }

    static bool WriteAutoConfigUrl(string hiveRoot, string pacUrl, string profile, Action<string> log)
    {
        // The URL is passed on the reg.exe command line; refuse values that could break out of the quoted argument.
        if (pacUrl.IndexOf('"') >= 0 || pacUrl.EndsWith("\\"))
        {
            log("PAC: refusing AutoConfigURL with unsafe characters for " + Path.GetFileName(profile));
            return false;
        }

        string subkey = hiveRoot + @"\" + InternetSettingsSubPath;
        // /f overwrites an existing value without prompting, so any PAC already there is replaced.
        int rc = RunReg("add \"" + subkey + "\" /v AutoConfigURL /t REG_SZ /d \"" + pacUrl + "\" /f", log);
        if (rc != 0) { log("PAC: reg add AutoConfigURL failed (" + Path.GetFileName(profile) + ", rc=" + rc + ")"); return false; }

        // Runs only after the URL write succeeded; a failure here is logged inside and does not
        // change the true result.
        SetPacFlagBit(hiveRoot, true, profile, log);
        log("PAC: set AutoConfigURL for " + Path.GetFileName(profile));
        return true;
    }

    /// <summary>
    /// Delete AutoConfigURL ONLY when the value contains "telsalin". Otherwise assume a
    /// third-party PAC has been set and leave it alone.
    /// </summary>
    static bool DeleteAutoConfigUrl(string hiveRoot, string profile, Action<string> log)
    {
        string current = ReadAutoConfigUrl(hiveRoot);
        // A missing or empty value counts as nothing removed, and the flag bit is left as it is.
        if (string.IsNullOrEmpty(current)) return false;

        // The match is a case-insensitive substring test on "telsalin", so any URL containing it
        // anywhere is treated as ours.
        if (!IsTelsalinPac(current))
        {
            log("PAC: left non-Telsalin AutoConfigURL untouched for " + Path.GetFileName(profile) + " (" + current + ")");
            return false;
        }

        string subkey = hiveRoot + @"\" + InternetSettingsSubPath;
        int rc = RunReg("delete \"" + subkey + "\" /v AutoConfigURL /f", log);

        // The flag bit is cleared even when reg delete fails, so the bit can be off while the URL
        // stays in place; only rc decides the return value.
        SetPacFlagBit(hiveRoot, false, profile, log);
        if (rc == 0) { log("PAC: removed Telsalin AutoConfigURL from " + Path.GetFileName(profile)); return true; }
        return false;
    }

    static string ReadAutoConfigUrl(string hiveRoot)
    {
        try
        {
            // Only roots of the form HKEY_USERS\... can be read through Registry.Users; anything
            // else yields null.
            if (hiveRoot == null || !hiveRoot.StartsWith(@"HKEY_USERS\", StringComparison.OrdinalIgnoreCase)) return null;
            string sub = hiveRoot.Substring(@"HKEY_USERS\".Length) + @"\" + InternetSettingsSubPath;
            using (RegistryKey k = Microsoft.Win32.Registry.Users.OpenSubKey(sub))
            {
                if (k == null) return null;
                // A value of another type than string also yields null, which the caller treats as
                // absent.
                return k.GetValue("AutoConfigURL") as string;
            }
        }
        catch { return null; }
    }

    static bool IsTelsalinPac(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        return url.IndexOf("telsalin", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static void SetPacFlagBit(string hiveRoot, bool enable, string profile, Action<string> log)
    {
        // hiveRoot in the form "HKEY_USERS\<sid-or-temp>". Microsoft.Win32.Registry.Users
        // takes paths relative to HKEY_USERS, so the prefix is stripped first.

        string subPath = StripHkuPrefix(hiveRoot);
        if (subPath == null) return;

        string connSub = subPath + @"\" + ConnectionsSubPath;
        try
        {
            // CreateSubKey makes the Connections key when it is missing, so the first apply on a
            // profile still gets both blobs.
            using (RegistryKey k = Microsoft.Win32.Registry.Users.CreateSubKey(connSub))
            {
                if (k == null) { log("PAC: WARN could not open " + connSub + " for " + Path.GetFileName(profile)); return; }
                // Both values are rewritten on every call, so the bit ends up the same in both of
                // them.
                foreach (string name in new[] { "DefaultConnectionSettings", "SavedLegacySettings" })
                {
                    byte[] existing = k.GetValue(name) as byte[];
                    byte[] merged = MergePacFlag(existing, enable);
                    k.SetValue(name, merged, RegistryValueKind.Binary);
                }
            }
        }
        catch (Exception ex)
        {
            log("PAC: WARN flipping PAC flag bit failed (" + Path.GetFileName(profile) + "): " + ex.Message);
        }
    }

    static byte[] FreshBlob(bool pacOn)
    {
        byte[] blob = new byte[60];
        // Only the header, counter and flags bytes are set; the remaining bytes stay zero.
        blob[0]  = 0x46;        // length 70
        blob[4]  = 0x01;        // revision
        // Bit 0x01 is always set alongside the PAC bit; with pacOn false the flags byte is just
        // 0x01.
        blob[8]  = (byte)(0x01 | (pacOn ? FLAG_PAC_SCRIPT : 0));
        return blob;
    }

    static byte[] MergePacFlag(byte[] existing, bool enable)
    {
        // A missing value, or one too short to hold the counter at 4..7 and the flags byte at 8,
        // is replaced by a new blob rather than patched.
        if (existing == null || existing.Length < 12) return FreshBlob(enable);

        // A copy is edited so the caller's array is never modified.
        byte[] blob = new byte[existing.Length];
        System.Buffer.BlockCopy(existing, 0, blob, 0, existing.Length);

        if (enable) blob[8] = (byte)(blob[8] | FLAG_PAC_SCRIPT);
        else        blob[8] = (byte)(blob[8] & ~FLAG_PAC_SCRIPT);

        // Bytes 4..7 hold a change counter; it is incremented after the flag edit, e.g. 0x00000005
        // becomes 0x00000006, written back little-endian.
        uint counter = System.BitConverter.ToUInt32(blob, 4);
        counter++;
        byte[] cb = System.BitConverter.GetBytes(counter);
        System.Buffer.BlockCopy(cb, 0, blob, 4, 4);
        return blob;
    }

    static string StripHkuPrefix(string hiveRoot)
    {
        // RegistryKey.CreateSubKey on the Users root takes paths relative to HKEY_USERS, so
        // strip the literal prefix if present.
        if (string.IsNullOrEmpty(hiveRoot)) return null;
        if (hiveRoot.StartsWith(@"HKEY_USERS\", StringComparison.OrdinalIgnoreCase))
            return hiveRoot.Substring(@"HKEY_USERS\".Length);
        return null;
    }

    static void UnloadHive(string tempKey, Action<string> log)
    {
        // At most three tries with 250 ms between them while handles on the hive are still
        // closing.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int rc = RunReg("unload \"HKU\\" + tempKey + "\"", log);
            if (rc == 0) return;
            try { System.Threading.Thread.Sleep(250); } catch { }
        }
        log("PAC: WARN failed to unload HKU\\" + tempKey + " -- will be flushed on reboot.");
    }

    static string DefaultProfileDir()
    {
        try
        {
            string sysDrive = System.Environment.GetEnvironmentVariable("SystemDrive");
            // Falls back to C: when SystemDrive is unset.
            if (string.IsNullOrEmpty(sysDrive)) sysDrive = "C:";
            return Path.Combine(sysDrive + "\\", "Users", "Default");
        }
        catch { return null; }
    }

    static string TryGetSidForProfile(string profile)
    {
        try
        {
            using (RegistryKey profileList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                if (profileList == null) return null;
                // Trailing backslashes are trimmed on both sides so "C:\Users\x\" and "C:\Users\x"
                // compare equal; the comparison ignores case.
                string target = profile.TrimEnd('\\');
                foreach (string sid in profileList.GetSubKeyNames())
                {
                    using (RegistryKey k = profileList.OpenSubKey(sid))
                    {
                        if (k == null) continue;
                        string p = k.GetValue("ProfileImagePath") as string;
                        if (string.IsNullOrEmpty(p)) continue;
                        // A null result from this method sends the caller down the reg load path.
                        if (string.Equals(p.TrimEnd('\\'), target, StringComparison.OrdinalIgnoreCase)) return sid;
                    }
                }
            }
        }
        catch { }
        return null;
    }

    static bool IsHiveLoaded(string sid)
    {
        try
        {
            using (RegistryKey k = Microsoft.Win32.Registry.Users.OpenSubKey(sid))
            {
                // An SID subkey under HKU exists only while that user's hive is mounted.
                return k != null;
            }
        }
        catch { return false; }
    }

    static int RunReg(string args, Action<string> log)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "reg.exe";
            psi.Arguments = args;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Both streams are drained before waiting so reg.exe cannot block on a full pipe
                // buffer.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                // After a 30-second timeout ExitCode is read from a process that may still be
                // running, which can throw; the catch below then returns -1.
                p.WaitForExit(30000);
                return p.ExitCode;
            }
        }
        catch (Exception ex)
        {
            log("PAC: reg.exe " + args + " threw: " + ex.Message);
            // -1 is not zero, so callers treat it the same as a reg.exe failure.
            return -1;
        }
    }

    // Marker recording the URL the agent last applied, kept in <dataDir>\pac_url.

    /// <summary>
    /// Read the URL the agent last applied to this host, from &lt;dataDir&gt;\pac_url.
    /// Returns null when the file is missing or cannot be read.
    /// </summary>
    public static string ReadLastApplied(string dataDir)
    {
        try
        {
            string file = Path.Combine(dataDir, "pac_url");
            // Surrounding whitespace and newlines are trimmed from the stored URL.
            if (File.Exists(file)) return File.ReadAllText(file).Trim();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Record the URL just applied. Write failures are swallowed so they never abort the caller.
    /// </summary>
    public static void WriteLastApplied(string dataDir, string pacUrl)
    {
        try
        {
            // CreateDirectory also makes missing parent folders.
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            // A null URL is stored as an empty file; UTF-8 is written without a BOM so the reader
            // gets no leading marker character.
            File.WriteAllText(Path.Combine(dataDir, "pac_url"), pacUrl ?? "", new System.Text.UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Remove the pac_url marker, called during uninstall so a stale value cannot
    /// masquerade as an active Telsalin PAC after the agent is gone.</summary>
    public static void DeleteLastApplied(string dataDir)
    {
        try
        {
            string file = Path.Combine(dataDir, "pac_url");
            if (File.Exists(file)) File.Delete(file);
        }
        catch { }
    }
}
