using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using SetupDemon;
using Xunit;

// Runs SetupDemon.exe with mono as a user does; every test here uses localhost port 80, so they share one collection.
[Collection("port 80")]
public class RunTests : IDisposable
{
    private static readonly string BuiltDir = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sdt_" + Guid.NewGuid())).FullName;
    private readonly string appDir, configHome, deployDir, setupDir;
    private Process server;

    public RunTests()
    {
        appDir = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        configHome = Path.Combine(root, "config");
        deployDir = Directory.CreateDirectory(Path.Combine(root, "serve", "deploy_dir")).FullName;
        setupDir = Path.Combine(root, "setup");
    }

    private string Run()
    {
        File.Copy(Path.Combine(BuiltDir, "SetupDemon.exe"), Path.Combine(appDir, "SetupDemon.exe"));
        var start = new ProcessStartInfo("mono", "SetupDemon.exe") { UseShellExecute = false, WorkingDirectory = appDir };
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
        using (var setup = Process.Start(start))
        {
            Assert.True(setup.WaitForExit(60000));
        }
        var log = Directory.GetFiles(appDir, "SetupDemon.exe*.log").Single();
        Assert.Matches(@"SetupDemon\.exe\d+\.log$", log);
        return File.ReadAllText(log);
    }

    private void Serve(string localSetupDir, params string[] filePaths)
    {
        var list = string.Join(",", filePaths.Select(p => $"{{\"FilePath\":\"{p}\"}}"));
        ServeJson($"{{\"SetupDemoConfig\":{{\"FileInfoList\":[{list}],\"LocalSetupDir\":\"{localSetupDir}\"}}}}");
    }

    private void ServeJson(string json)
    {
        File.Copy(Path.Combine(BuiltDir, "UpdateDemon.exe"), Path.Combine(deployDir, "UpdateDemon.exe"));
        File.WriteAllText(Path.Combine(deployDir, "data.txt"), "data " + Guid.NewGuid());
        File.WriteAllText(Path.Combine(root, "serve", "outside.txt"), "outside");
        File.WriteAllText(Path.Combine(deployDir, "deploy_config.json"), json);
        server = Process.Start(new ProcessStartInfo("python3", $"-m http.server 80 --bind 127.0.0.1 --directory \"{Path.Combine(root, "serve")}\"") { UseShellExecute = false });
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", 80).Close(); return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    private string[] StartedFiles() => Directory.GetFiles(root, "UpdateDemon.started", SearchOption.AllDirectories);

    private string StartedIn()
    {
        for (int i = 0; i < 100 && !StartedFiles().Any(); i++) Thread.Sleep(100);
        return File.ReadAllText(StartedFiles().Single());
    }

    private void AssertNotHandedOver() => Assert.Empty(StartedFiles());

    private void AssertLanded(string dir, params string[] names)
    {
        foreach (var name in names) Assert.Equal(File.ReadAllBytes(Path.Combine(deployDir, name)), File.ReadAllBytes(Path.Combine(dir, name)));
    }

    public void Dispose()
    {
        if (server != null) { server.Kill(); server.WaitForExit(); }
    }

    [Fact]
    public void StartWithoutServerWritesTemplateAndLogsFailedDownload()
    {
        var log = Run();
        var template = File.ReadAllText(Path.Combine(appDir, "deploy_config_SetupDemon_tpl.json"));
        Assert.Contains("UpdateDemon.exe", JsonHelper.Deserialize<DeployConfig>(template).SetupDemoConfig.FileInfoList.Select(f => f.FilePath));
        Assert.Contains("下载json文件失败。", log);
    }

    [Fact]
    public void WholeFlowDownloadsIntoLocalSetupDirAndStartsUpdateDemonThere()
    {
        Serve(setupDir, "UpdateDemon.exe", "data.txt");
        Run();
        Assert.Equal(new DirectoryInfo(setupDir).FullName, StartedIn());
        AssertLanded(setupDir, "UpdateDemon.exe", "data.txt");
    }

    [Fact]
    public void EmptyLocalSetupDirUsesUserAppDataFolder()
    {
        Serve("", "UpdateDemon.exe", "data.txt");
        Run();
        var dir = StartedIn();
        Assert.StartsWith(Path.Combine(configHome, "SetupDemon", "SetupDemon"), dir);
        AssertLanded(dir, "UpdateDemon.exe", "data.txt");
    }

    [Fact]
    public void PathLeavingSetupDirIsRefused()
    {
        Serve(setupDir, "../outside.txt", "UpdateDemon.exe");
        var log = Run();
        Assert.Contains("下载../outside.txt文件失败。", log);
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        AssertNotHandedOver();
    }

    [Fact]
    public void FileMissingOnServerStopsSetup()
    {
        Serve(setupDir, "data.txt", "missing.txt", "UpdateDemon.exe");
        var log = Run();
        Assert.Contains("下载missing.txt文件失败。", log);
        AssertNotHandedOver();
    }

    [Fact]
    public void ConfigThatIsNotJsonIsLoggedAndNothingDownloaded()
    {
        ServeJson("this is not json");
        var log = Run();
        Assert.Contains(Record.Exception(() => JsonHelper.Deserialize<DeployConfig>("this is not json")).Message, log);
        Assert.Equal(new[] { "deploy_config.json" }, Directory.GetFiles(configHome, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        AssertNotHandedOver();
    }
}
