/*
 * Reads the one JavaScript file named on the command line, translates it, and writes the
 * translation followed by the embedded C runtime text to standard output. Exit code 2 means a
 * usage or read failure, 1 a rejected source, and 0 success.
 */
using LanguageCore;

namespace JavaScriptCore;

/// <summary>Starts the frontend: translates one JavaScript file into a complete C program on standard output.</summary>
internal static class Program
{
    /// <summary>Writes the translation unit followed by its runtime; reports a rejection as file:line:column.</summary>
    private static int Main(string[] args)
    {
        // Anything other than exactly one argument prints usage and exits with 2.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: CCompiler.JavaScriptCore <program.js>");
            return 2;
        }

        string source;
        try
        {
            source = File.ReadAllText(args[0]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Console.Error.WriteLine(args[0] + ": " + exception.Message);
            return 2;
        }

        try
        {
            string translation = new ProceduralJavaScriptTranslator(source).Translate();
            using Stream runtime = typeof(Program).Assembly.GetManifestResourceStream("rb_console.c")!;
            using StreamReader reader = new(runtime);
            // Output is written only after translation and runtime reading both succeed, so a
            // rejected source prints nothing to standard output.
            Console.Out.Write(translation + reader.ReadToEnd());
            return 0;
        }
        catch (LanguageSyntaxException exception)
        {
            LanguageDiagnostic diagnostic = exception.Diagnostic;
            Console.Error.WriteLine(args[0] + ":" + diagnostic.Line + ":" + diagnostic.Column + ": " + diagnostic.Severity + ": " + diagnostic.Message);
            return 1;
        }
    }
}
