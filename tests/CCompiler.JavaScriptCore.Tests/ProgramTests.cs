/*
 * Checks the JavaScript frontend from the outside. The translator assembly is run as a program on
 * a source file in a fresh temporary directory, and the generated C is compiled with cc. The
 * binary's output is compared with the recorded text, and rejected sources must report one located
 * error on standard error. Other tests call the translators directly, compiling the older one's
 * output and comparing the exception diagnostic for each construct the subset lacks. Every
 * external process goes through Run, so these tests need dotnet and cc on the path.
 */
using System.Diagnostics;
using JavaScriptCore;
using LanguageCore;
using Xunit;

namespace CCompiler.JavaScriptCore.Tests;

/// <summary>Runs the frontend as a user does and checks what it translates and what it rejects.</summary>
public sealed class ProgramTests
{
    /// <summary>A program using every statement of the subset, as node runs it.</summary>
    private const string Sample = """
        function factorial(n) {
          if (n <= 1) {
            return 1;
          }
          return n * factorial(n - 1);
        }

        function classify(value) {
          switch (value) {
            case 1:
              print("one");
            case 2:
              print("one or two");
              break;
            default:
              print("other");
          }
          return value;
        }

        const greeting = 'Hello, "world"\t!';
        let name = readline();
        const first = name;
        let total = 0;
        var count = 3;
        let flags = [true, false, true];
        let scores = [1.5, 2, 3];
        let words = ["a", "b", "c"];
        console.log(greeting, name, total < count);
        console.log(factorial(10), -6, 0.1 + 0.2);
        for (let i = 0; i < 3; i++) {
          if ((i % 2) === 1) {
            continue;
          }
          total += scores[i];
        }
        while (true) {
          count--;
          if (count < 1) {
            break;
          }
        }
        scores[1] = total;
        words[2] = "z";
        flags[0] = false;
        scores[2] %= 2;
        print(total, count, scores[1], words[2], flags[0], flags[1 + 1], words[0 + 1], scores[2]);
        print(7 / 2, 1 / 3, 17 % 5 % 3, 10 % -(1 + 2), 5.5 % 2, -7 % 4);
        classify(1);
        classify(7);
        name = readline();
        print("second:", name);
        let lines = ["", ""];
        let last = "";
        for (let i = 0; i < 2; i++) {
          let line = readline();
          lines[i] = line;
          last = line;
        }
        print(first, lines[0], lines[1], last, lines[1] === first, (last) !== first);
        name = readline();
        print("after end:", name);
        """;

    /// <summary>What node prints for the sample with the input "Ada\nBob\nCy\nAda\n".</summary>
    private const string Expected = """
        Hello, "world"	! Ada true
        3628800 -6 0.30000000000000004
        4.5 0 4.5 z false true b 1
        3.5 0.3333333333333333 2 1 1.5 -3
        one
        one or two
        other
        second: Bob
        Ada Cy Ada Ada true false
        after end: 

        """;

    /// <summary>
    /// The input has four lines and the sample reads five, so the last readline finds end of input,
    /// and Expected shows "after end: " with nothing after the space, followed by a final newline.
    /// </summary>
    [Fact]
    public void TranslatedProgramPrintsWhatNodePrints()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "sample.js"), Sample);
        (int exitCode, string c, string errors) = Run("dotnet", [typeof(ProceduralJavaScriptTranslator).Assembly.Location, "sample.js"], directory, string.Empty);
        // The translator prints the C program to standard output; its standard error becomes the
        // failure message so a rejection shows why.
        Assert.True(exitCode == 0, errors);
        File.WriteAllText(Path.Combine(directory, "sample.c"), c);

        (exitCode, _, errors) = Run("cc", ["sample.c", "-o", "sample", "-lm"], directory, string.Empty);
        // A compile failure reports cc's diagnostics rather than a bare false.
        Assert.True(exitCode == 0, errors);
        (exitCode, string output, _) = Run(Path.Combine(directory, "sample"), [], directory, "Ada\nBob\nCy\nAda\n");

        Assert.Equal(0, exitCode);
        // Normalising Expected to "\n" keeps the comparison valid if this source file is checked
        // out with CRLF endings.
        Assert.Equal(Expected.ReplaceLineEndings("\n"), output);
    }

    [Fact]
    public void RejectedProgramReportsLocatedErrorOnly()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "bad.js"), "const limit = 1;\nlet other = 2;\n  limit = 3;\n");

        (int exitCode, string output, string errors) = Run("dotnet", [typeof(ProceduralJavaScriptTranslator).Assembly.Location, "bad.js"], directory, string.Empty);

        // A rejection must exit with 1 and print no C at all, so a partial translation never
        // reaches standard output.
        Assert.Equal(1, exitCode);
        Assert.Equal(string.Empty, output);
        // The format is file:line:column: Severity: message; column 3 follows from the two spaces
        // before limit on the third line.
        Assert.Equal("bad.js:3:3: Error: Cannot assign to const variable 'limit'.\n", errors);
    }

    [Fact]
    public void OlderTranslatorDeclaresGlobalsThatFunctionsUse()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        // The older translator is constructed directly rather than run as a program, and add reads
        // and writes the top-level total.
        string c = new JavaScriptTranslator("let total = 1;\nfunction add(value) {\n  total = total + value;\n  return total;\n}\nconsole.log(add(2));\n").Translate();
        File.WriteAllText(Path.Combine(directory, "old.c"), c);

        (int exitCode, _, string errors) = Run("cc", ["-c", "old.c"], directory, string.Empty);

        // With -c, cc compiles without linking, so the test only requires that the global used
        // inside add is declared before use in the C.
        Assert.True(exitCode == 0, errors);
    }

    [Theory]
    [InlineData("const a = 1;\na = 2;", 2, 1, "Cannot assign to const variable 'a'.")]
    [InlineData("let a = 1;\nbreak;", 2, 1, "break is only valid inside a loop or switch.")]
    [InlineData("function f() {\n  return 1;\n  print(2);\n}", 3, 3, "Unreachable statement after a guaranteed return.")]
    [InlineData("let s = \"a\";\ns = 3;", 2, 5, "Assignment value type does not match the declared variable type.")]
    [InlineData("print(missing);", 1, 7, "Unknown variable 'missing'.")]
    [InlineData("function f() {\n  function g() {\n  }\n}", 2, 3, "Nested functions are unsupported; closures capturing mutable outer state cannot be translated.")]
    [InlineData("let s = 'open;", 1, 9, "Unterminated string.")]
    public void TranslatorRejectsWhatTheSubsetLacks(string source, int line, int column, string message)
    {
        // Translate must throw rather than return C for each case; line and column are 1-based, so
        // in "print(missing);" column 7 is where missing starts and in "let s = 'open;" column 9
        // is the opening quote.
        LanguageSyntaxException exception = Assert.Throws<LanguageSyntaxException>(() => new ProceduralJavaScriptTranslator(source).Translate());

        // Record equality compares all four fields, so the severity must be exactly "Error" as
        // well as the message and position.
        Assert.Equal(new LanguageDiagnostic(message, line, column, "Error"), exception.Diagnostic);
    }

    /// <summary>Runs a command in a directory with the given standard input; returns its exit code and outputs.</summary>
    private static (int ExitCode, string Output, string Errors) Run(string command, string[] arguments, string directory, string input)
    {
        ProcessStartInfo start = new(command, arguments)
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process process = Process.Start(start)!;
        // Closing standard input after writing gives the child end of file, which is what makes
        // reads past the supplied lines come back empty.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read to the end, so a
        // child that fills one pipe cannot stall waiting for the other to be read.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // ExitCode may only be read after the process has exited.
        process.WaitForExit();
        return (process.ExitCode, output, errors.Result);
    }
}
