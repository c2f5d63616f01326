namespace LanguageCore;

/// <summary>A located message that a language frontend reports about its source.</summary>
public sealed record LanguageDiagnostic(string Message, int Line, int Column, string Severity);

/// <summary>Thrown when a frontend rejects its source; carries the located diagnostic.</summary>
public sealed class LanguageSyntaxException : Exception
{
    /// <summary>Creates the exception with the diagnostic's message.</summary>
    public LanguageSyntaxException(LanguageDiagnostic diagnostic)
        : base(diagnostic.Message)
    {
        Diagnostic = diagnostic;
    }

    /// <summary>The located diagnostic that caused the rejection.</summary>
    public LanguageDiagnostic Diagnostic { get; }
}
