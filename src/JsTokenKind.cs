/*
 * Declares five token categories: identifier, number, string, symbol, and an End kind.
 */
namespace JavaScriptCore;

internal enum JsTokenKind
{
    Identifier,
    Number,
    String,
    Symbol,
    End
}
