namespace NorviRia;

/// <summary>The program's log: one line per message on standard error.</summary>
internal static class Log
{
    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message, Exception e) => Write("error", message + ": " + e);

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
}
