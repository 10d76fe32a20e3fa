using System.IO;
using Xunit;

[Collection("machine")]
public class CodexTests : SetupTest
{
    [Fact]
    public void InstallWritesOwnedRequirementsAndUninstallRestoresTheBackup()
    {
        Client("quilrai-codex-hook-client.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(CodexFile));
        File.WriteAllText(CodexFile, "[features]\nuser = true\n");

        Run("install", InstallDir, DataDir);

        string toml = File.ReadAllText(CodexFile);
        Assert.Contains("_owner = quilrai-managed", toml);
        Assert.Contains("managed_dir = '" + Path.Combine(InstallDir, "hooks") + "'", toml);
        foreach (string evt in new string[] { "PreToolUse", "PermissionRequest", "UserPromptSubmit", "PostToolUse" })
        {
            Assert.Contains("[[hooks." + evt + ".hooks]]", toml);
        }
        Assert.Equal("[features]\nuser = true\n", File.ReadAllText(CodexBackup));

        Run("uninstall", DataDir);

        Assert.Equal("[features]\nuser = true\n", File.ReadAllText(CodexFile));
        Assert.False(File.Exists(CodexBackup));
    }

    [Fact]
    public void InstallWithoutTheClientWritesNothing()
    {
        Run("install", InstallDir, DataDir);

        Assert.False(File.Exists(CodexFile));
    }

    [Fact]
    public void UninstallLeavesARequirementsFileWithoutTheMarker()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CodexFile));
        File.WriteAllText(CodexFile, "# user's own\n");

        Run("uninstall", DataDir);

        Assert.Equal("# user's own\n", File.ReadAllText(CodexFile));
    }
}
