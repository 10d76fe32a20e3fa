using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The tests change process-wide settings (SystemDrive, the registry folder, the Codex file under
/// CommonApplicationData), so they all run in this one collection, one at a time.
/// </summary>
[CollectionDefinition("machine", DisableParallelization = true)]
public class MachineCollection
{
}

/// <summary>
/// Base of every test: a fresh system drive with Users\Default, an install dir and a data dir under
/// a temporary folder, and the Codex requirements file put back as it was found.
/// </summary>
public abstract class SetupTest : IDisposable
{
    protected static readonly string CodexFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OpenAI", "Codex", "requirements.toml");
    protected static readonly string CodexBackup = CodexFile + ".pre-quilrai";
    static readonly string CodexDir = Path.GetDirectoryName(CodexFile);

    protected readonly string Root = Path.Combine(Path.GetTempPath(), "agentsetup-" + Guid.NewGuid().ToString("N"));
    protected readonly string InstallDir;
    protected readonly string DataDir;
    readonly Dictionary<string, byte[]> codexFound = new Dictionary<string, byte[]>();
    readonly Dictionary<string, bool> codexDirsFound = new Dictionary<string, bool>();

    /// <summary>
    /// A fresh registry folder for the whole run (Mono reads MONO_REGISTRY_PATH once per process),
    /// and the reg.exe stand-in, built beside the tests, first on PATH.
    /// </summary>
    static SetupTest()
    {
        string registry = Path.Combine(Path.GetTempPath(), "agentsetup-tests-registry");
        if (Directory.Exists(registry))
        {
            Directory.Delete(registry, true);
        }
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    protected SetupTest()
    {
        InstallDir = Path.Combine(Root, "inst");
        DataDir = Path.Combine(Root, "data");
        Directory.CreateDirectory(Path.Combine(InstallDir, "hooks"));
        Directory.CreateDirectory(Path.Combine(Root, "sys", "Users", "Default"));
        Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(Root, "sys"));
        foreach (string dir in new string[] { CodexDir, Path.GetDirectoryName(CodexDir) })
        {
            codexDirsFound[dir] = Directory.Exists(dir);
        }
        foreach (string file in new string[] { CodexFile, CodexBackup })
        {
            codexFound[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
            File.Delete(file);
        }
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, byte[]> found in codexFound)
        {
            File.Delete(found.Key);
            if (found.Value != null)
            {
                File.WriteAllBytes(found.Key, found.Value);
            }
        }
        foreach (KeyValuePair<string, bool> dir in codexDirsFound)
        {
            if (!dir.Value && Directory.Exists(dir.Key))
            {
                Directory.Delete(dir.Key, true);
            }
        }
        Directory.Delete(Root, true);
    }

    /// <summary>Runs Program.Main as typed on the command line; returns what it printed.</summary>
    protected string Run(params string[] args)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(args));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>Makes Users\name and returns its path as HookManager lists it.</summary>
    protected string Profile(string name)
    {
        string listed = Path.Combine(Root, "sys") + "\\Users" + Path.DirectorySeparatorChar + name;
        Directory.CreateDirectory(listed);
        return listed;
    }

    /// <summary>Makes installDir\hooks\name, the client binary that install looks for.</summary>
    protected void Client(string name)
    {
        File.WriteAllText(Path.Combine(InstallDir, "hooks", name), "");
    }

    protected static Dictionary<string, object> ReadJson(string file)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
    }
}
