/*
 * Reports whether the codec pack has an uninstall entry and whether each of three filter CLSIDs is
 * registered. The uninstall search walks the machine and user hives in 64- and 32-bit views under
 * two uninstall roots, stopping at the first display name that matches. Each CLSID is looked up
 * under the classes root in both views. Registry errors are swallowed, so anything unreadable
 * counts as absent.
 */
using Microsoft.Win32;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// Trạng thái nhận diện K-Lite.
/// </summary>
public readonly record struct KLiteStatus(
    bool IsKLiteInstalled,
    bool HasLavSplitter,
    bool HasLavVideo,
    bool HasLavAudio)
{
    /// <summary>Có đủ LAV Splitter, LAV Video và LAV Audio.</summary>
    public bool IsUsable => HasLavSplitter && HasLavVideo && HasLavAudio;
}

public sealed class KLiteDetectorService
{
    private static readonly string[] UninstallRoots =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    /// <summary>
    /// Detect reads these entries by index, so the order must stay splitter, video, audio to match
    /// the status fields.
    /// </summary>
    private static readonly (string Role, string Clsid)[] LavFilters =
    [
        ("splitter", "{171252A0-8820-4AFE-9DF8-5C92B2D66B04}"),
        ("video", "{EE30215D-164F-4A92-A4EB-9D4C13390F9F}"),
        ("audio", "{E8E73B6B-4CB3-44A4-BE99-4F7BCB96E491}")
    ];

    public KLiteStatus Detect()
    {
        bool installed = DetectKLiteUninstallEntry();

        // Filter presence is checked independently of the uninstall entry, and IsUsable depends
        // only on these three results.
        bool splitter = ClsidExists(LavFilters[0].Clsid);
        bool video = ClsidExists(LavFilters[1].Clsid);
        bool audio = ClsidExists(LavFilters[2].Clsid);

        return new KLiteStatus(installed, splitter, video, audio);
    }

    private static bool DetectKLiteUninstallEntry()
    {
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // An exception skips only the rest of this hive and view; the remaining
                // combinations are still searched.
                try
                {
                    using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                    foreach (string uninstallPath in UninstallRoots)
                    {
                        using RegistryKey? uninstall = root.OpenSubKey(uninstallPath);
                        if (uninstall is null)
                        {
                            continue;
                        }

                        foreach (string appKeyName in uninstall.GetSubKeyNames())
                        {
                            using RegistryKey? appKey = uninstall.OpenSubKey(appKeyName);
                            string? displayName = appKey?.GetValue("DisplayName") as string;
                            // This is a case-insensitive substring match. A missing or non-string
                            // DisplayName compares as null, which is not equal to true.
                            if (displayName?.Contains("K-Lite Codec Pack", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    // Bỏ qua lỗi truy cập registry.
                }
            }
        }

        return false;
    }

    private static bool ClsidExists(string clsid)
    {
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
                using RegistryKey? key = root.OpenSubKey($@"CLSID\{clsid}");
                if (key is not null)
                {
                    return true;
                }
            }
            catch
            {
                // Bỏ qua lỗi truy cập registry.
            }
        }

        return false;
    }
}
