using FluentFTP;
using FluentFTP.Exceptions;

namespace LanriNia.Clients;

/// <summary>
/// Thin FluentFTP wrapper that holds one client connected in the constructor and used by every
/// method.
/// </summary>
public class WelreVik 
{
    private FtpClient Client {get; set;}

    public WelreVik(string hostname, string username, string password, int port = 21)
    {
        Client = new FtpClient(
            hostname,
            username,
            password,
            port);
        // Connecting here means a bad host or bad credentials fail at construction.
        Client.Connect();
    }

    /// <summary>
    /// Configures the FTP client to use the specified encryption mode for secure data transfer.
    /// </summary>
    public FtpClient AddEncryptionMode(FtpEncryptionMode encryptionMode)
    {
        Client.Config.EncryptionMode = encryptionMode;
        // The open session was set up without this mode, so it is opened again under it; a server
        // that can't give the mode refuses here, as a bad login does at construction.
        Client.Disconnect();
        Client.Connect();
        // Returns the underlying client so callers can chain further configuration onto it.
        return Client;
    }

    /// <summary>
    /// Gets a list of items in the specified directory.
    /// </summary>
    public FtpListItem[] ListDirectory(string directoryPath = "/")
    {
        return Client.GetListing(directoryPath);
    }

    /// <summary>
    /// Download multiple files.
    /// </summary>
    public List<FtpResult> DownloadFolderToFolder(string localPath, IEnumerable<string> remotePaths)
    {
        return Client.DownloadFiles(localPath, remotePaths);
    }

    /// <summary>
    /// Download a file to an in-memory stream and return the stream.
    /// </summary>
    public MemoryStream DownloadFile(string remotePath)
    {
        MemoryStream ms = new MemoryStream();
        if (!Client.DownloadStream(ms, remotePath))
            throw new FtpException($"Download of {remotePath} failed.");
        // Rewinding lets the caller read the downloaded bytes from the start without seeking
        // first.
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Download a file.
    /// </summary>
    public FtpStatus DownloadFile(string localPath, string remotePath)
    {
        return Client.DownloadFile(localPath, remotePath);
    }

    /// <summary>
    /// Upload a file.
    /// </summary>
    public FtpStatus UploadFile(string localPath, string remotePath)
    {
        return Client.UploadFile(localPath, remotePath);
    }

    /// <summary>
    /// Upload a MemoryStream to remote FTP server
    /// </summary>
    public FtpStatus UploadFile(MemoryStream memoryStream, string remotePath)
    {
        // The stream is read from its current position, so a caller that has just written to it
        // must rewind it before uploading.
        return Client.UploadStream(memoryStream, remotePath);
    }

    /// <summary>
    /// Upload multiple files.
    /// </summary>
    public List<FtpResult> UploadFiles(IEnumerable<string> localPaths, string remotePath)
    {
        return Client.UploadFiles(localPaths, remotePath);
    }
}
