/*
 * Writes a line of text to standard output or to standard error.
 */
namespace CommonLib.ConsoleIO
{
    public static class Console
    {
        public static void WriteOutput(string text) => System.Console.Out.WriteLine(text);

        public static void WriteError(string text) => System.Console.Error.WriteLine(text);
    }
}
