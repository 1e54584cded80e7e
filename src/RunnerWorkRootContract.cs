/*
 * Decides whether a work root path is acceptable for an operating system name: shared length,
 * padding and ".." checks run first, then the name picks a Windows drive-path rule or a POSIX
 * rule, and any other name fails.
 */
namespace BrinoRex.WelroTor.Engine;

/// <summary>
/// Validates a runner work root path for the given operating system.
/// </summary>
public static class RunnerWorkRootContract
{
    public static bool IsSafe(string operatingSystem, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        return operatingSystem switch
        {
            "windows" => IsSafeWindowsWorkRoot(value),
            "linux" => IsSafePosixWorkRoot(value, allowSpaces: false),
            "macos" => IsSafePosixWorkRoot(value, allowSpaces: true),
            _ => false,
        };
    }

    private static bool IsSafeWindowsWorkRoot(string value)
    {
        // A length above 3 demands at least one character after the drive separator, so "C:/"
        // fails while "C:/w" passes.
        var hasDrive = value.Length > 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' &&
            (value[2] == '/' || value[2] == '\\');
        return hasDrive && value.All(ch =>
            char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '/' or ':' or '\\' or '_');
    }

    private static bool IsSafePosixWorkRoot(string value, bool allowSpaces)
    {
        // Only paths starting with "$HOME/" or "/" get a non-empty remainder, so "/" alone or
        // "~/w" fails. The remainder may hold no further "$".
        var remainder = value.StartsWith("$HOME/", StringComparison.Ordinal)
            ? value[6..]
            : value.StartsWith("/", StringComparison.Ordinal)
                ? value[1..]
                : string.Empty;
        if (remainder.Length == 0 || remainder.Contains('$', StringComparison.Ordinal))
        {
            return false;
        }

        return remainder.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '/' or '_' || (allowSpaces && ch == ' '));
    }
}
