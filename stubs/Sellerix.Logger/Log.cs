// Stand-in for the maker's Sellerix.Logger package, which no registry serves: only the member that src/ calls.
namespace Sellerix.Logger;

public static class Log
{
    /// <summary>
    /// Writes the message to standard error.
    /// </summary>
    public static void Error(string message) => Console.Error.WriteLine(message);
}
