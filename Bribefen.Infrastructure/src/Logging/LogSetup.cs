using Serilog;

namespace Bribefen.Infrastructure.Logging;

/// <summary>
/// Runs before configuration is read, so the log goes to a fixed place: a daily file under
/// %LOCALAPPDATA%\BRIBEFEN\Bribefen6\logs, kept for 30 days.
/// </summary>
public static class LogSetup
{
    public static void Configure()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRIBEFEN", "Bribefen6", "logs");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(folder, "bribefen-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30)
            .CreateLogger();
    }
}
