/*
 * Holds the service origins and icon loading, plus the error diagnostics the desktop client
 * shares. Errors pass from UserMessage into Record, which always writes a log line through Trace
 * and then, for errors that are not expected, raises SafeError with a short code and an area name.
 * Trace keeps one rolling log file under the user's local application data. The origin check and
 * the icon loader are plain helpers with no shared state.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Rentaro.Desktop;

internal static class AppConfiguration
{
    public const string ApiOrigin = "https://api.service.example";
    public const string UpdateOrigin = ApiOrigin + "/updates/";
    public const string LegacySteamOrigin = "https://voice.legacy.example";
    internal static bool IsSteamOrigin(string apiOrigin, Uri uri)
    {
        var origin = uri.GetLeftPart(UriPartial.Authority);
        return origin.Equals(apiOrigin, StringComparison.OrdinalIgnoreCase) ||
            apiOrigin.Equals(ApiOrigin, StringComparison.OrdinalIgnoreCase) && origin.Equals(LegacySteamOrigin, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns a clone because the icon read from the resource stream is disposed when the method
    /// exits. The caller owns the clone.
    /// </summary>
    public static System.Drawing.Icon LoadIcon()
    {
        using var stream = typeof(AppConfiguration).Assembly.GetManifestResourceStream("Rentaro.AppIcon")!;
        using var icon = new System.Drawing.Icon(stream, 64, 64);
        return (System.Drawing.Icon)icon.Clone();
    }
}

internal static class AppDiagnostics
{
    private static readonly object Gate = new();

    public static event Action<string, string>? SafeError;

    public static Func<string, string>? MessageLocalizer { get; set; }

    /// <summary>
    /// Every exception is traced. Authorization errors, service errors and cancellations not caused
    /// by a timeout stop there and raise no event. The area comes from the caller's file name, and
    /// the first match wins, so "PlayVoice" gives "voice".
    /// </summary>
    public static void Record(Exception exception, [CallerFilePath] string source = "")
    {
        Trace(exception.GetType().Name + ": " + exception.Message);
        if (exception is UnauthorizedAccessException or ServiceException ||
            (exception is OperationCanceledException && exception.InnerException is not TimeoutException)) return;
        var code = SafeCode(exception);
        var name = Path.GetFileNameWithoutExtension(source);
        var area = name.Contains("GameIcon", StringComparison.Ordinal) ? "game-icons" :
            name.Contains("Voice", StringComparison.Ordinal) || name.Contains("Call", StringComparison.Ordinal) ? "voice" :
            name.Contains("Play", StringComparison.Ordinal) ? "play" : name.Contains("Profile", StringComparison.Ordinal) ? "profile" :
            name.Contains("Updat", StringComparison.Ordinal) ? "updates" : name.Contains("Chat", StringComparison.Ordinal) ? "chat" : "client";
        // A misbehaving subscriber must not be able to become a new UI fault.
        try { SafeError?.Invoke(code, area); } catch { }
    }

    /// <summary>
    /// The timeout-cancellation arm must stay before InvalidOperationException is reached. A plain
    /// cancellation matches nothing earlier and falls to "unexpected". The last two arms match only
    /// on the simple type name.
    /// </summary>
    public static string SafeCode(Exception exception) => exception switch
    {
        HttpRequestException => "network",
        OperationCanceledException when exception.InnerException is TimeoutException => "timeout",
        TimeoutException => "timeout",
        JsonException => "serialization",
        IOException => "io",
        InvalidOperationException => "invalid-state",
        _ when exception.GetType().Name == "FileFormatException" => "image-format",
        _ when exception.GetType().Name == "MmException" => "audio",
        _ => "unexpected",
    };

    /// <summary>
    /// The lock serialises writers in this process. A file over 1 MiB replaces any previous ".old"
    /// copy, so at most two files exist. Every failure is swallowed, so logging never throws.
    /// </summary>
    public static void Trace(string message)
    {
        try
        {
            lock (Gate)
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentaro", "logs");
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "app.log");
                if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024) File.Move(file, file + ".old", true);
                File.AppendAllText(file, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// A ServiceException's own text is shown as is. The localizer receives the Russian text as its
    /// key; a missing localizer or a null result keeps the original text.
    /// </summary>
    public static string UserMessage(Exception exception)
    {
        Record(exception);
        var message = exception is ServiceException serviceError ? serviceError.Message :
            exception is UnauthorizedAccessException ? "Войдите в аккаунт ещё раз." :
            exception is HttpRequestException ? "Нет соединения. Проверьте интернет и попробуйте ещё раз." :
            exception is OperationCanceledException ? "Не удалось дождаться ответа. Попробуйте ещё раз." :
            "Не удалось выполнить действие. Попробуйте ещё раз.";
        return MessageLocalizer?.Invoke(message) ?? message;
    }
}
