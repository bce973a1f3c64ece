/*
 * Exercises the WelreVik FTP client against a live local FTP server. One test expects a wrong
 * password to throw while the client is still being constructed. The other uploads from disk and
 * from a stream, lists the root, and downloads to a stream, a file and a folder. It then switches
 * encryption modes on the same client. Every remote name carries a fresh GUID tag, so files left
 * by earlier runs on the same server cannot satisfy the assertions.
 */
using System.Text;
using FluentFTP;
using FluentFTP.Exceptions;
using LanriNia.Clients;

namespace LanriNia.Tests;

/// <summary>Against the pyftpdlib server that scripts/test.sh starts on 127.0.0.1:2121.</summary>
public class FtpTests
{
    /// <summary>
    /// These must match the account and port of the running server; the same value serves as user
    /// name and password.
    /// </summary>
    private const string Host = "127.0.0.1", User = "lanrinia", Password = "lanrinia";
    private const int Port = 2121;

    [Fact]
    public void AWrongPasswordFailsAtConstruction()
    {
        Assert.ThrowsAny<FtpException>(() => new WelreVik(Host, User, "wrong", Port));
    }

    [Fact]
    public void FilesGoUpAndComeBackDown()
    {
        var ftp = new WelreVik(Host, User, Password, Port);
        var local = Directory.CreateTempSubdirectory().FullName;
        // The "N" format gives 32 hex digits without dashes, so the tag fits cleanly into a file
        // name.
        var tag = Guid.NewGuid().ToString("N");
        var first = Path.Combine(local, $"first-{tag}.txt");
        var second = Path.Combine(local, $"second-{tag}.txt");
        File.WriteAllText(first, "one");
        File.WriteAllText(second, "two");

        Assert.Equal(FtpStatus.Success, ftp.UploadFile(first, $"/single-{tag}.txt"));
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("from memory"));
        Assert.Equal(FtpStatus.Success, ftp.UploadFile(stream, $"/memory-{tag}.txt"));
        // Uploads both local files into the root under their local names; the listing and the
        // folder download below rely on those names.
        var uploaded = ftp.UploadFiles(new[] { first, second }, "/");
        Assert.All(uploaded, result => Assert.True(result.IsSuccess));

        var names = ftp.ListDirectory().Select(item => item.Name).ToList();
        Assert.Contains($"single-{tag}.txt", names);
        Assert.Contains($"second-{tag}.txt", names);

        using var downloaded = ftp.DownloadFile($"/memory-{tag}.txt");
        Assert.Equal("from memory", new StreamReader(downloaded).ReadToEnd());
        var target = Path.Combine(local, "copy.txt");
        Assert.Equal(FtpStatus.Success, ftp.DownloadFile(target, $"/single-{tag}.txt"));
        Assert.Equal("one", File.ReadAllText(target));

        var folder = Path.Combine(local, "down");
        // The target folder does not exist yet; the read below expects each file under its remote
        // name inside it.
        var results = ftp.DownloadFolderToFolder(folder, new[] { $"/first-{tag}.txt", $"/second-{tag}.txt" });
        Assert.All(results, result => Assert.True(result.IsSuccess));
        Assert.Equal("two", File.ReadAllText(Path.Combine(folder, $"second-{tag}.txt")));

        // This server has no TLS, so the session under the new mode is refused instead of going on in plain text.
        Assert.Throws<FtpSecurityNotAvailableException>(() => ftp.AddEncryptionMode(FtpEncryptionMode.Explicit));
        // After the refused Explicit mode, setting None must still return a client whose config
        // reports None, and the listing that follows proves the session works again.
        Assert.Equal(FtpEncryptionMode.None, ftp.AddEncryptionMode(FtpEncryptionMode.None).Config.EncryptionMode);
        Assert.Contains($"single-{tag}.txt", ftp.ListDirectory().Select(item => item.Name));
    }
}
