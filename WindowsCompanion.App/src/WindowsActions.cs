/*
 * Maps action ids to localized labels and launches the matching Windows target. Packaged apps are
 * started through the Shell activation COM interface, folders and Explorer through shell
 * execution, and settings pages through ms-settings URIs. The Screenshots and Downloads folders
 * are resolved with SHGetKnownFolderPath. Web links open only after a check on scheme, port, user
 * info and host. Failures surface as exceptions that carry localized messages.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using WindowsCompanion.Core;

namespace WindowsCompanion.App;

public static partial class WindowsActions
{
    /// <summary>
    /// Returns a Shell-allocated string in path that the caller must free with CoTaskMemFree, and a
    /// negative return value is a failure HRESULT.
    /// </summary>
    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        ref Guid folderId,
        uint flags,
        nint token,
        out nint path);

    /// <summary>
    /// Covers the same fifteen ids that Open handles. Any other id throws an ArgumentException with
    /// the localized UnknownAction text.
    /// </summary>
    public static string Label(string id) => id switch
    {
        "open-snipping-tool" => UiText.Get("ActionSnippingTool"),
        "open-paint" => UiText.Get("ActionPaint"),
        "open-notepad" => UiText.Get("ActionNotepad"),
        "open-pictures" => UiText.Get("ActionPictures"),
        "open-screenshots" => UiText.Get("ActionScreenshots"),
        "open-documents" => UiText.Get("ActionDocuments"),
        "open-explorer" => UiText.Get("ActionExplorer"),
        "open-settings-text-size" => UiText.Get("ActionTextSizeSettings"),
        "open-settings-sound" => UiText.Get("ActionSoundSettings"),
        "open-settings-volume-mixer" => UiText.Get("ActionVolumeMixerSettings"),
        "open-settings-microphone" => UiText.Get("ActionMicrophoneSettings"),
        "open-settings-display" => UiText.Get("ActionDisplaySettings"),
        "open-settings-notifications" => UiText.Get("ActionNotificationsSettings"),
        "open-settings-storage" => UiText.Get("ActionStorageSettings"),
        "open-downloads" => UiText.Get("ActionDownloads"),
        _ => throw new ArgumentException(UiText.Get("UnknownAction"))
    };

    public static void Open(string id)
    {
        // Ids outside SafeActions.Ids are refused before dispatch. The switch default still throws
        // for any id listed there but not handled below.
        if (!SafeActions.Ids.Contains(id))
        {
            throw new ArgumentException(UiText.Get("UnknownAction"));
        }
        switch (id)
        {
            // Microsoft apps must be activated through the Shell package API.
            // App execution aliases can be a small wrapper and don't guarantee
            // that the app is foregrounded.
            case "open-snipping-tool": ActivateApp("Microsoft.ScreenSketch_8wekyb3d8bbwe!App"); break;
            case "open-paint": ActivateApp("Microsoft.Paint_8wekyb3d8bbwe!App"); break;
            case "open-notepad": ActivateApp("Microsoft.WindowsNotepad_8wekyb3d8bbwe!App"); break;
            case "open-pictures": OpenFolder(Environment.SpecialFolder.MyPictures); break;
            case "open-screenshots": OpenPath(GetScreenshotsPath()); break;
            case "open-downloads": OpenPath(GetDownloadsPath()); break;
            case "open-documents": OpenFolder(Environment.SpecialFolder.MyDocuments); break;
            // Explorer is started from its full path under the Windows folder rather than by bare
            // name.
            case "open-explorer":
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
                {
                    UseShellExecute = true
                });
                break;
            // All settings ids share one path: the id is mapped to an ms-settings URI, and the
            // shell opens it.
            case "open-settings-text-size":
            case "open-settings-sound":
            case "open-settings-volume-mixer":
            case "open-settings-microphone":
            case "open-settings-display":
            case "open-settings-storage":
            case "open-settings-notifications":
                Process.Start(GetSettingsStartInfo(id));
                break;
            default:
                throw new ArgumentException(UiText.Get("UnknownAction"), nameof(id));
        }
    }

    /// <summary>
    /// Unknown ids throw. Each mapped value is an absolute ms-settings URI, so open-settings-sound
    /// becomes ms-settings:sound.
    /// </summary>
    internal static Uri GetSettingsUri(string id) => new(id switch
    {
        "open-settings-text-size" => "ms-settings:easeofaccess-display",
        "open-settings-sound" => "ms-settings:sound",
        "open-settings-volume-mixer" => "ms-settings:apps-volume",
        "open-settings-microphone" => "ms-settings:privacy-microphone",
        "open-settings-display" => "ms-settings:display",
        "open-settings-notifications" => "ms-settings:notifications",
        "open-settings-storage" => "ms-settings:storagesense",
        _ => throw new ArgumentException(UiText.Get("UnknownAction"), nameof(id))
    }, UriKind.Absolute);

    internal static ProcessStartInfo GetSettingsStartInfo(string id) => new(GetSettingsUri(id).AbsoluteUri)
    {
        UseShellExecute = true
    };

    /// <summary>
    /// Creates the activation manager COM object and activates the app by its application user
    /// model id. The object is released even when activation throws.
    /// </summary>
    private static void ActivateApp(string appId)
    {
        var manager = (IApplicationActivationManager)new ApplicationActivationManager();
        try
        {
            // With PreserveSig the call returns the HRESULT instead of throwing, so a negative
            // value is turned into an exception here.
            int hr = manager.ActivateApplication(appId, null, 0x00000002, out _);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(manager);
        }
    }

    private static void OpenFolder(Environment.SpecialFolder folder) => OpenPath(Environment.GetFolderPath(folder));

    /// <summary>
    /// A blank or non-existent folder throws a localized DirectoryNotFoundException instead of
    /// handing the shell a bad path.
    /// </summary>
    private static void OpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            throw new DirectoryNotFoundException(UiText.Get("FolderNotFound"));
        }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    internal static string GetScreenshotsPath() => GetKnownFolderPath("open-screenshots");
    internal static string GetDownloadsPath() => GetKnownFolderPath("open-downloads");

    internal static Guid GetKnownFolderId(string id) => id switch
    {
        // Windows returns the actual redirected and configured paths rather
        // than deriving locations from the current user's profile name.
        "open-screenshots" => new("b7bede81-df94-4682-a7d8-57a52620b86f"),
        "open-downloads" => new("374de290-123f-4565-9164-39c4925e467b"),
        _ => throw new ArgumentException(UiText.Get("UnknownAction"), nameof(id))
    };

    /// <summary>
    /// The error text is chosen first, so each failure below throws the same localized message: a
    /// failed HRESULT, a null pointer, or a path that is blank or not fully qualified. Screenshots
    /// gets its own help text.
    /// </summary>
    private static string GetKnownFolderPath(string actionId)
    {
        var folderId = GetKnownFolderId(actionId);
        string helpfulErrorMessage = actionId == "open-screenshots"
            ? UiText.Get("ScreenshotsNotFoundHelp")
            : UiText.Get("FolderNotFound");
        nint pointer = nint.Zero;
        try
        {
            int hr = SHGetKnownFolderPath(ref folderId, 0, nint.Zero, out pointer);
            if (hr < 0 || pointer == nint.Zero)
            {
                throw new DirectoryNotFoundException(helpfulErrorMessage);
            }
            // The path is copied into a managed string before the finally block frees the native
            // buffer.
            string path = Marshal.PtrToStringUni(pointer) ?? "";
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            {
                throw new DirectoryNotFoundException(helpfulErrorMessage);
            }
            return path;
        }
        finally
        {
            // The native buffer is freed on both success and failure whenever one was returned.
            if (pointer != nint.Zero)
            {
                Marshal.FreeCoTaskMem(pointer);
            }
        }
    }

    public static void OpenWeb(Uri uri)
    {
        if (!IsAllowedWebUri(uri))
        {
            throw new ArgumentException(UiText.Get("UntrustedLink"));
        }
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Allows only https on the default port, with no user info, to six exact hosts. Subdomains are
    /// not matched, so a learn.microsoft.com link on port 8443 is rejected, and so is a bare
    /// microsoft.com host.
    /// </summary>
    internal static bool IsAllowedWebUri(Uri? uri) =>
        uri is { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0, IsDefaultPort: true } &&
        uri.Host is "www.google.com" or "learn.microsoft.com" or "support.microsoft.com" or
            "devblogs.microsoft.com" or "www.microsoft.com" or "blogs.windows.com";

    /// <summary>
    /// The Shell's COM class behind IApplicationActivationManager.
    /// </summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    private class ApplicationActivationManager
    {
    }

    /// <summary>
    /// An IUnknown-based interface is called by vtable slot, so all three methods must stay
    /// declared in this order for ActivateApplication to reach the right slot.
    /// </summary>
    [ComImport, Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        [PreserveSig]
        int ActivateApplication(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string? arguments,
            uint options,
            out uint processId);

        [PreserveSig]
        int ActivateForFile(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            nint itemArray,
            [MarshalAs(UnmanagedType.LPWStr)] string? verb,
            out uint processId);

        [PreserveSig]
        int ActivateForProtocol(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            nint itemArray,
            out uint processId);
    }
}
