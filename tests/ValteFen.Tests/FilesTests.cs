/*
 * Builds small trees of files under a temporary root and checks file scanning, duplicate grouping,
 * the disk usage map and folder advice. Write fills a file with one repeated byte and can flip one
 * byte, so whether two files match depends only on size, fill and changeAt. The disk map test
 * points DiskLocations at subfolders of the same root, so advice is looked up on the very paths
 * the map produced.
 */
using Xunit;
using ValteFen.Core.Files;

namespace ValteFen.Tests;

public sealed class FilesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valtefen-files-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, int size, byte fill = 1, int? changeAt = null)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = Enumerable.Repeat(fill, size).ToArray();
        // XOR with 0xFF flips every bit of that byte (a fill of 1 becomes 0xFE), so the file
        // differs from an unflipped one at exactly one offset.
        if (changeAt is { } i) bytes[i] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task Scan_lists_large_files_from_the_threshold_and_groups_duplicates_by_content()
    {
        var big = Write("Vidéos/film.mkv", 9000);
        var copy1 = Write("Documents/photo.jpg", 4000, fill: 7);
        var copy2 = Write("Bureau/photo (1).jpg", 4000, fill: 7);
        var copy3 = Write("Documents/archives/photo.jpg", 4000, fill: 7);
        Write("Documents/autre.jpg", 4000, fill: 8);
        Write("Documents/petit.txt", 50);
        // The asserts count six files totalling 9000 + 4 × 4000 + 50 bytes. The node_modules and
        // .cache files are therefore not scanned, and the second 9000-byte film is not listed as
        // large.
        Write("node_modules/lib.js", 9000, fill: 7);
        Write(".cache/film.mkv", 9000);

        // A threshold of 9000 still includes a file of exactly 9000 bytes. The 100-byte minimum
        // keeps the 50-byte text file out of duplicate grouping.
        var result = await new FileScanner().ScanAsync(_root, largeFileThreshold: 9000, minDuplicateSize: 100);

        Assert.Equal(6, result.FilesScanned);
        Assert.Equal(9000 + 4 * 4000 + 50, result.BytesScanned);
        Assert.Equal([big], result.LargeFiles.Select(f => f.Path));
        // The other 4000-byte file has a different fill, so it forms no group with the copies.
        var group = Assert.Single(result.Duplicates);
        Assert.Equal(new[] { copy1, copy2, copy3 }.Order(), group.Files.Select(f => f.Path).Order());
        // Three identical 4000-byte copies waste the bytes of every copy beyond the first: 2 ×
        // 4000 = 8000.
        Assert.Equal(8000, group.WastedBytes);
    }

    [Fact]
    public async Task Files_with_equal_edges_but_a_different_middle_are_not_duplicates()
    {
        // 300 << 10 is 307200 bytes. The flipped byte sits at 153600, in the exact middle, so c is
        // told apart only if the comparison reads past the start and end of the file.
        const int size = 300 << 10;
        var a = Write("a.bin", size);
        var b = Write("b.bin", size);
        var c = Write("c.bin", size, changeAt: size / 2);
        // The file listing and the duplicate search are separate steps, and the listing's files
        // feed the search.
        var listing = await new FileScanner().ListAsync([_root]);

        // A minimum size of 1 makes all three files candidates.
        var group = Assert.Single(await new FileScanner().FindDuplicatesAsync(listing.Files, minSize: 1));

        Assert.Equal([a, b], group.Files.Select(f => f.Path).Order());
        Assert.DoesNotContain(c, group.Files.Select(f => f.Path));
    }

    [Fact]
    public async Task Disk_map_rolls_sizes_up_collapses_small_folders_and_gets_advice_for_its_folders()
    {
        Write("Windows/Temp/a.tmp", 3000);
        Write("Windows/Temp/b.tmp", 2000);
        Write("Windows/notepad.exe", 1000);
        Write("Users/lea/Downloads/setup.iso", 4000);
        Write("Users/lea/Downloads/petit/note.txt", 10);
        Write("Users/lea/jeu.iso", 10);
        var at = new DiskLocations(_root, Path.Combine(_root, "Windows"), Path.Combine(_root, "ProgramData"),
            Path.Combine(_root, "Program Files"), Path.Combine(_root, "Program Files (x86)"), Path.Combine(_root, "Users"));
        var advisor = new DiskAdvisor(at);

        // With detailThreshold 100, the 10-byte "petit" folder is not kept as a child. It is
        // folded into Downloads' small-folder count and bytes instead.
        var map = await DiskUsageScanner.ScanAsync(_root, parallelism: 2, detailThreshold: 100);

        // 3000 + 2000 + 1000 + 4000 + 10 + 10 = 10020 bytes across six files.
        Assert.Equal(10020, map.Root.Bytes);
        Assert.Equal(6, map.Root.FileCount);
        // For this temporary folder no drive total is reported.
        Assert.Null(map.DriveTotalBytes);
        // Windows, with 6000 bytes, comes before Users, with 4020.
        Assert.Equal(["Windows", "Users"], map.Root.Children.Select(c => c.Name));
        var windows = map.Root.Children[0];
        Assert.Equal(6000, windows.Bytes);
        // Users has the single child lea, and lea has the single child Downloads. jeu.iso sits
        // directly in lea as a file, so it adds bytes but no child.
        var downloads = map.Root.Children[1].Children.Single().Children.Single();
        Assert.Equal("Downloads", downloads.Name);
        Assert.Equal(4010, downloads.Bytes);
        Assert.Empty(downloads.Children);
        // One folded folder of 10 bytes: note.txt under "petit".
        Assert.Equal((1, 10L), (downloads.SmallFolderCount, downloads.SmallFolderBytes));

        Assert.Equal(("Windows", DiskAdviceTarget.None, true), Advice(windows.Path, false));
        Assert.Equal(("Fichiers temporaires de Windows", DiskAdviceTarget.Cleanup, false), Advice(windows.Children.Single().Path, false));
        Assert.Equal(("Téléchargements", DiskAdviceTarget.Files, false), Advice(downloads.Path, false));
        // The ISO advice applies only when isFile is true; the same name given as a folder gets no
        // advice.
        Assert.Equal(("Image disque (ISO)", DiskAdviceTarget.Files, false), Advice(Path.Combine(downloads.Path, "setup.iso"), true));
        Assert.Null(advisor.For(Path.Combine(downloads.Path, "dossier.iso"), false));
        // The dump label depends on location: under the Windows folder it is the blue-screen
        // memory copy, and under Downloads it is a generic crash file.
        Assert.Equal("Copie de la mémoire après un écran bleu", advisor.For(Path.Combine(windows.Path, "MEMORY.DMP"), true)!.Label);
        Assert.Equal("Fichier de plantage", advisor.For(Path.Combine(downloads.Path, "MEMORY.DMP"), true)!.Label);

        (string, DiskAdviceTarget, bool)? Advice(string path, bool isFile)
            => advisor.For(path, isFile) is { } a ? (a.Label, a.Target, a.KeepIt) : null;
    }
}
