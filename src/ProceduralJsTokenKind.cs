/*
 * Same five token categories as JsTokenKind, kept as a separate enum type.
 */
namespace JavaScriptCore;

internal enum ProceduralJsTokenKind
{
    Identifier,
    Number,
    String,
    Symbol,
    End
}
