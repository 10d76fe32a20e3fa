using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

[Collection("machine")]
public class HookTests : SetupTest
{
    const string UserEntry = "{\"command\":\"user.exe\"}";

    public HookTests()
    {
        Client("quilrai-hook-client.exe");
        Client("quilrai-claude-hook-client.exe");
    }

    [Fact]
    public void InstallPutsOneOwnedEntryFirstInEachEventAndKeepsTheUsers()
    {
        string alice = Profile("alice");
        Directory.CreateDirectory(Path.Combine(alice, ".cursor"));
        Directory.CreateDirectory(Path.Combine(alice, ".claude"));
        File.WriteAllText(Path.Combine(alice, ".cursor", "hooks.json"), "{\"version\":2,\"hooks\":{\"preToolUse\":[" + UserEntry + "]}}");
        File.WriteAllText(Path.Combine(alice, ".claude", "settings.json"), "{\"hooks\":{\"UserPromptSubmit\":[" + UserEntry + "]}}");

        Run("install", InstallDir, DataDir);
        Run("install", InstallDir, DataDir);

        Dictionary<string, object> cursor = ReadJson(Path.Combine(alice, ".cursor", "hooks.json"));
        Assert.Equal(2, cursor["version"]);
        Dictionary<string, object> cursorHooks = (Dictionary<string, object>)cursor["hooks"];
        foreach (string evt in new string[] { "preToolUse", "beforeSubmitPrompt", "beforeReadFile", "beforeShellExecution", "beforeMCPExecution" })
        {
            Dictionary<string, object> owned = OnlyOwnedEntryFirst(cursorHooks, evt);
            Assert.Equal(Path.Combine(InstallDir, "hooks\\quilrai-hook-client.exe"), owned["command"]);
            Assert.Equal(evt == "preToolUse" || evt == "beforeMCPExecution", owned.ContainsKey("failClosed"));
        }
        Assert.Equal(2, ((ArrayList)cursorHooks["preToolUse"]).Count);

        Dictionary<string, object> claudeHooks = (Dictionary<string, object>)ReadJson(Path.Combine(alice, ".claude", "settings.json"))["hooks"];
        foreach (string evt in new string[] { "PreToolUse", "PermissionRequest", "UserPromptSubmit" })
        {
            Dictionary<string, object> owned = OnlyOwnedEntryFirst(claudeHooks, evt);
            Assert.Equal(evt == "UserPromptSubmit" ? null : "*", owned.ContainsKey("matcher") ? owned["matcher"] : null);
            Dictionary<string, object> command = (Dictionary<string, object>)((ArrayList)owned["hooks"])[0];
            Assert.Equal(Path.Combine(InstallDir, "hooks\\quilrai-claude-hook-client.exe"), command["command"]);
        }
        Assert.Equal(2, ((ArrayList)claudeHooks["UserPromptSubmit"]).Count);
    }

    [Fact]
    public void InstallSkipsSharedHiddenAndUnconfiguredProfilesAndLeavesAnUnparsableFile()
    {
        string bob = Profile("bob");
        Directory.CreateDirectory(Path.Combine(bob, ".cursor"));
        Directory.CreateDirectory(Path.Combine(bob, ".claude"));
        File.WriteAllText(Path.Combine(bob, ".cursor", "hooks.json"), "{ not json");
        File.WriteAllText(Path.Combine(bob, ".claude", "settings.json"), "{ not json");
        string carol = Profile("carol");
        foreach (string name in new string[] { "Public", "Default", ".hidden" })
        {
            Directory.CreateDirectory(Path.Combine(Profile(name), ".cursor"));
        }

        Run("install", InstallDir, DataDir);

        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(bob, ".cursor", "hooks.json")));
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(bob, ".claude", "settings.json")));
        Assert.False(Directory.Exists(Path.Combine(carol, ".cursor")));
        Assert.False(Directory.Exists(Path.Combine(carol, ".claude")));
        foreach (string name in new string[] { "Public", "Default", ".hidden" })
        {
            Assert.False(File.Exists(Path.Combine(Profile(name), ".cursor", "hooks.json")));
        }
    }

    [Fact]
    public void UninstallStripsOnlyOwnedEntriesAndDeletesFilesLeftEmpty()
    {
        string alice = Profile("alice");
        string bob = Profile("bob");
        foreach (string profile in new string[] { alice, bob })
        {
            Directory.CreateDirectory(Path.Combine(profile, ".cursor"));
            Directory.CreateDirectory(Path.Combine(profile, ".claude"));
        }
        File.WriteAllText(Path.Combine(alice, ".cursor", "hooks.json"), "{\"version\":1,\"hooks\":{\"preToolUse\":[" + UserEntry + "]}}");
        File.WriteAllText(Path.Combine(alice, ".claude", "settings.json"), "{\"model\":\"x\"}");
        Run("install", InstallDir, DataDir);

        Run("uninstall", DataDir);

        Dictionary<string, object> cursor = ReadJson(Path.Combine(alice, ".cursor", "hooks.json"));
        ArrayList kept = (ArrayList)((Dictionary<string, object>)cursor["hooks"])["preToolUse"];
        Assert.Single(kept);
        Assert.Equal("user.exe", ((Dictionary<string, object>)kept[0])["command"]);
        Assert.Equal(1, cursor["version"]);
        Assert.Equal(new string[] { "model" }, ReadJson(Path.Combine(alice, ".claude", "settings.json")).Keys);
        Assert.False(File.Exists(Path.Combine(bob, ".cursor", "hooks.json")));
        Assert.False(File.Exists(Path.Combine(bob, ".claude", "settings.json")));
    }

    [Fact]
    public void InstallCopiesScriptsIntoEachProfileAndSkipsAMissingSource()
    {
        string alice = Profile("alice");
        Assert.Contains("Scripts: source folder not present", Run("install", InstallDir, DataDir));

        string source = Path.Combine(InstallDir, "hooks", "scripts");
        Directory.CreateDirectory(Path.Combine(source, "lib"));
        File.WriteAllText(Path.Combine(source, "lib", "scan.ps1"), "scan");
        Run("install", InstallDir, DataDir);

        Assert.Equal("scan", File.ReadAllText(Path.Combine(alice, "quilrai", "scripts", "lib", "scan.ps1")));
    }

    /// <summary>The event's first entry, checked to be the only one tagged as ours.</summary>
    static Dictionary<string, object> OnlyOwnedEntryFirst(Dictionary<string, object> hooks, string evt)
    {
        ArrayList entries = (ArrayList)hooks[evt];
        Dictionary<string, object> first = (Dictionary<string, object>)entries[0];
        Assert.Equal("quilrai", first["_owner"]);
        int owned = 0;
        foreach (Dictionary<string, object> entry in entries)
        {
            owned += entry.ContainsKey("_owner") ? 1 : 0;
        }
        Assert.Equal(1, owned);
        return first;
    }
}
