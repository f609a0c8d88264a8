/*
 * Installs the codec pack through winget, or hands off to the shell for a download page or a local
 * installer. FindWinget looks first at the per-user WindowsApps alias, then at each PATH folder.
 * InstallWithWingetAsync runs what it finds with the fixed argument list in a visible console and
 * returns the exit code.
 */
using System.Diagnostics;
using System.IO;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// Cài K-Lite qua winget bằng chính gói Codec Guide/K-Lite Basic, không tải bộ cài bên thứ ba.
/// </summary>
public sealed class KLiteInstallService
{
    public const string OfficialDownloadPage = "https://codecguide.com/download_k-lite_codec_pack_basic.htm";
    public const string WingetPackageId = "CodecGuide.K-LiteCodecPack.Basic";

    /// <summary>
    /// The exact id and the winget source pin the package, and the agreement and interactivity
    /// flags let it run without prompts.
    /// </summary>
    public static IReadOnlyList<string> WingetInstallArguments { get; } =
    [
        "install",
        "--id", WingetPackageId,
        "--exact",
        "--source", "winget",
        "--accept-package-agreements",
        "--accept-source-agreements",
        "--disable-interactivity"
    ];

    public string? FindWinget()
    {
        string alias = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "WindowsApps",
            "winget.exe");

        if (File.Exists(alias))
        {
            return alias;
        }

        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Entries are trimmed, and an ArgumentException from a malformed entry skips just
                // that folder.
                string candidate = Path.Combine(folder.Trim(), "winget.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
                // PATH không hợp lệ thì bỏ qua thư mục hỏng.
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the file system again on every access.
    /// </summary>
    public bool CanInstallAutomatically => FindWinget() is not null;

    public async Task<int> InstallWithWingetAsync(CancellationToken cancellationToken = default)
    {
        string winget = FindWinget()
            ?? throw new InvalidOperationException("Không tìm thấy winget (App Installer) trên máy này.");

        ProcessStartInfo startInfo = new()
        {
            FileName = winget,
            UseShellExecute = false,
            CreateNoWindow = false
        };

        foreach (string argument in WingetInstallArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Không thể khởi chạy winget.");

        // Cancellation ends only the wait; the winget process itself keeps running.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return process.ExitCode;
    }

    public void OpenOfficialDownloadPage()
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = OfficialDownloadPage,
            UseShellExecute = true
        };

        // Shell execution hands the URL to the user's default handler.
        Process.Start(startInfo);
    }

    public void LaunchInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("Không tìm thấy bộ cài K-Lite.", installerPath);
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = installerPath,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }
}
