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
    private string AppDir => Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
    private string ConfigHome => Path.Combine(root, "config");
    private string DeployDir => Directory.CreateDirectory(Path.Combine(root, "serve", "deploy_dir")).FullName;
    private string SetupDir => Path.Combine(root, "setup");
    private Process server;

    private string Run()
    {
        File.Copy(Path.Combine(BuiltDir, "SetupDemon.exe"), Path.Combine(AppDir, "SetupDemon.exe"));
        var start = new ProcessStartInfo("mono", "SetupDemon.exe") { UseShellExecute = false, WorkingDirectory = AppDir };
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
        using (var setup = Process.Start(start))
        {
            Assert.True(setup.WaitForExit(60000));
        }
        var log = Directory.GetFiles(AppDir, "SetupDemon.exe*.log").Single();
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
        File.Copy(Path.Combine(BuiltDir, "UpdateDemon.exe"), Path.Combine(DeployDir, "UpdateDemon.exe"));
        File.WriteAllText(Path.Combine(DeployDir, "data.txt"), "data " + Guid.NewGuid());
        File.WriteAllText(Path.Combine(root, "serve", "outside.txt"), "outside");
        File.WriteAllText(Path.Combine(DeployDir, "deploy_config.json"), json);
        server = Process.Start(new ProcessStartInfo("python3", $"-m http.server 80 --bind 127.0.0.1 --directory \"{Path.Combine(root, "serve")}\"") { UseShellExecute = false });
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", 80).Close(); return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    private string StartedIn()
    {
        for (int i = 0; i < 100 && !Directory.GetFiles(root, "UpdateDemon.started", SearchOption.AllDirectories).Any(); i++) Thread.Sleep(100);
        return File.ReadAllText(Directory.GetFiles(root, "UpdateDemon.started", SearchOption.AllDirectories).Single());
    }

    private void AssertNotHandedOver() => Assert.Empty(Directory.GetFiles(root, "UpdateDemon.started", SearchOption.AllDirectories));

    private void AssertLanded(string dir, params string[] names)
    {
        foreach (var name in names) Assert.Equal(File.ReadAllBytes(Path.Combine(DeployDir, name)), File.ReadAllBytes(Path.Combine(dir, name)));
    }

    public void Dispose()
    {
        if (server != null) { server.Kill(); server.WaitForExit(); }
    }

    [Fact]
    public void StartWithoutServerWritesTemplateAndLogsFailedDownload()
    {
        var log = Run();
        var template = File.ReadAllText(Path.Combine(AppDir, "deploy_config_SetupDemon_tpl.json"));
        Assert.Contains("UpdateDemon.exe", JsonHelper.Deserialize<DeployConfig>(template).SetupDemoConfig.FileInfoList.Select(f => f.FilePath));
        Assert.Contains("下载json文件失败。", log);
    }

    [Fact]
    public void WholeFlowDownloadsIntoLocalSetupDirAndStartsUpdateDemonThere()
    {
        Serve(SetupDir, "UpdateDemon.exe", "data.txt");
        Run();
        Assert.Equal(new DirectoryInfo(SetupDir).FullName, StartedIn());
        AssertLanded(SetupDir, "UpdateDemon.exe", "data.txt");
    }

    [Fact]
    public void EmptyLocalSetupDirUsesUserAppDataFolder()
    {
        Serve("", "UpdateDemon.exe", "data.txt");
        Run();
        var dir = StartedIn();
        Assert.StartsWith(Path.Combine(ConfigHome, "SetupDemon", "SetupDemon"), dir);
        AssertLanded(dir, "UpdateDemon.exe", "data.txt");
    }

    [Fact]
    public void PathLeavingSetupDirIsRefused()
    {
        Serve(SetupDir, "../outside.txt", "UpdateDemon.exe");
        var log = Run();
        Assert.Contains("下载../outside.txt文件失败。", log);
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        AssertNotHandedOver();
    }

    [Fact]
    public void FileMissingOnServerStopsSetup()
    {
        Serve(SetupDir, "data.txt", "missing.txt", "UpdateDemon.exe");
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
        Assert.Equal(new[] { "deploy_config.json" }, Directory.GetFiles(ConfigHome, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        AssertNotHandedOver();
    }
}
