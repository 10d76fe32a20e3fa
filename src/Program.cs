using System;

/// <summary>
/// The agent's installer/updater and uninstaller: runs the setup jobs of CodexHooks, HookManager
/// and PacProxy in order, logging each step to the console.
/// </summary>
internal static class Program
{
    /// <summary>
    /// install &lt;installDir&gt; &lt;dataDir&gt; [pacUrl] or uninstall &lt;dataDir&gt;. Returns 2 on
    /// any other arguments, else 0.
    /// </summary>
    public static int Main(string[] args)
    {
        Action<string> log = Console.WriteLine;
        if (args.Length >= 3 && args.Length <= 4 && args[0] == "install")
        {
            string installDir = args[1];
            string dataDir = args[2];
            CodexHooks.ApplyManaged(installDir, log);
            HookManager.ApplyAllUsers(installDir, log);
            HookManager.DeployUserScripts(installDir, log);
            // An update run without a URL keeps the last applied one in force.
            string pacUrl = args.Length == 4 ? args[3] : PacProxy.ReadLastApplied(dataDir);
            PacProxy.ApplyAllUsers(pacUrl, log);
            if (!string.IsNullOrWhiteSpace(pacUrl))
            {
                PacProxy.WriteLastApplied(dataDir, pacUrl);
            }
            return 0;
        }
        if (args.Length == 2 && args[0] == "uninstall")
        {
            string dataDir = args[1];
            CodexHooks.RemoveManaged(log);
            HookManager.RemoveAllUsers(log);
            PacProxy.RemoveAllUsers(log);
            PacProxy.DeleteLastApplied(dataDir);
            return 0;
        }
        Console.Error.WriteLine("usage: AgentSetup install <installDir> <dataDir> [pacUrl] | uninstall <dataDir>");
        return 2;
    }
}
