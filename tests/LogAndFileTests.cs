using System;
using System.IO;
using System.Linq;
using System.Threading;
using SetupDemon;
using Xunit;

public class LogAndFileTests
{
    private static DirectoryInfo NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sdt_" + Guid.NewGuid()));

    [Fact]
    public void LoggerLineLandsInItsFileWithTimestamp()
    {
        var dir = NewDir();
        LogUtil.FullNowStringRandom4IntLogger(Path.Combine(dir.FullName, "app.exe")).log("hello");
        var line = File.ReadAllLines(dir.GetFiles("app.exe*.log").Single().FullName).Single();
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} hello$", line);
    }

    [Fact]
    public void LoggersForOneNameKeepTheNewestFiveFiles()
    {
        var dir = NewDir();
        var made = new string[7];
        for (int i = 0; i < made.Length; i++)
        {
            var logger = LogUtil.FullNowStringRandom4IntLogger(Path.Combine(dir.FullName, "app.exe"));
            logger.log("line " + i);
            made[i] = dir.GetFiles("app.exe*.log").Select(f => f.Name).Except(made).Single();
            Thread.Sleep(10);
        }
        Assert.Equal(made.Skip(2).OrderBy(n => n), dir.GetFiles().Select(f => f.Name).OrderBy(n => n));
    }

    [Fact]
    public void FileCopyOverwritesOrCreatesDestinationAndLeavesNoBackup()
    {
        var dir = NewDir();
        string source = Path.Combine(dir.FullName, "source.bin"), dest = Path.Combine(dir.FullName, "dest.bin"), fresh = Path.Combine(dir.FullName, "new.bin");
        File.WriteAllBytes(source, new byte[] { 1, 2, 3, 4, 5 });
        File.WriteAllBytes(dest, new byte[] { 9, 9 });
        Assert.True(FileUtil.FileCopy(source, dest));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(dest));
        Assert.True(FileUtil.FileCopy(source, fresh));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(fresh));
        Assert.Empty(dir.GetFiles("*_bak_*"));
    }
}
