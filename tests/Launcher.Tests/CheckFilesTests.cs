/*
 * Tests the file check and repair flow end to end on real folders. A temporary folder serves both
 * as the place the lists are read from and as the download source, and the second repair in the
 * first test shows WebClient reading from it. Each test starts from an emptied bin\resources under
 * the test base directory, the same folder CheckGameFiles uses. Tests run one at a time because
 * that folder, logs.txt and the static fileUrls queue are shared.
 */
using Launcher_VELVALOR;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CheckFilesTests
{
    private readonly string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin\\resources");
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own empty source folder.
    /// </summary>
    private readonly string files = Directory.CreateTempSubdirectory().FullName;

    public CheckFilesTests()
    {
        // Removes files left by an earlier test, since the check deletes or queues whatever it
        // finds here.
        if (Directory.Exists(resources)) Directory.Delete(resources, true);
        Directory.CreateDirectory(resources + "/data");
        Directory.CreateDirectory(files + "/data");
    }

    /// <summary>
    /// Writes value as JSON to files + name and returns that path, which is then passed where a
    /// list address is expected.
    /// </summary>
    private string Json(string name, object value)
    {
        File.WriteAllText(files + name, JsonConvert.SerializeObject(value));
        return files + name;
    }

    /// <summary>
    /// Hashes come from CheckFiles.CalculateFileHash itself over the source copies, so a local file
    /// matches only when its bytes equal the source file.
    /// </summary>
    private async Task<string> HashList(params string[] names) =>
        Json("/hashes.json", await Task.WhenAll(names.Select(async name => new FileHash { FileName = name, Hash = await CheckFiles.CalculateFileHash(files + name) })));

    [Fact]
    public async Task RepairsChangedAndMissingFilesAndDeletesUnlisted()
    {
        // Each source file holds its own name as text, so a later read shows which file was
        // downloaded.
        foreach (var name in new[] { "/good.dat", "/white.dat", "/data/changed.dat", "/data/missing.dat" })
            File.WriteAllText(files + name, name);
        File.Copy(files + "/good.dat", resources + "/good.dat");
        // white.dat differs from its listed hash but is white-listed, so it must stay untouched.
        File.WriteAllText(resources + "/white.dat", "own");
        File.WriteAllText(resources + "/data/changed.dat", "broken");
        File.WriteAllText(resources + "/extra.dat", "extra");
        var hashes = await HashList("/good.dat", "/white.dat", "/data/changed.dat", "/data/missing.dat");
        var whiteList = Json("/white.json", new[] { new WhiteListFile { FileName = "/white.dat" } });

        // The check fails, queues only the changed and missing files in list order, and deletes
        // the unlisted extra.dat.
        Assert.False(await CheckFiles.StartCheckFiles(resources, hashes, whiteList));
        Assert.Equal(new[] { "/data/changed.dat", "/data/missing.dat" }, MainWindow.fileUrls.Keys);
        Assert.False(File.Exists(resources + "/extra.dat"));

        // CheckGameFiles runs the check again, which refills the queue, then downloads; the
        // following call finds every file matching.
        Assert.Equal("Spēles faili tika salaboti.", await MainWindow.CheckGameFiles(hashes, whiteList, files));
        Assert.Equal("/data/changed.dat", File.ReadAllText(resources + "/data/changed.dat"));
        Assert.Equal("/data/missing.dat", File.ReadAllText(resources + "/data/missing.dat"));
        Assert.Equal("own", File.ReadAllText(resources + "/white.dat"));
        Assert.Equal("Spēles faili ir kārtībā.", await MainWindow.CheckGameFiles(hashes, whiteList, files));
    }

    [Fact]
    public async Task UnreadableListOrEscapingNameIsNotRepaired()
    {
        var whiteList = Json("/white.json", new WhiteListFile[0]);
        // A hash list path that does not exist fails the check with nothing queued, and the log
        // names the loader method.
        Assert.Equal("Spēles failus neizdevās pārbaudīt.", await MainWindow.CheckGameFiles(files + "/none.json", whiteList, files));
        Assert.Contains("LoadFileHashesFromJson", File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/logs.txt"));

        // A listed name climbing out of resources must be neither queued nor written outside it.
        var hashes = Json("/hashes.json", new[] { new FileHash { FileName = "/../escape.dat" } });
        Assert.Equal("Spēles failus neizdevās pārbaudīt.", await MainWindow.CheckGameFiles(hashes, whiteList, files));
        Assert.Empty(MainWindow.fileUrls);
        Assert.False(File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/escape.dat"));
    }
}
