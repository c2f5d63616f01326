namespace JavaScriptCore;

/// <summary>
/// Line and Column are kept on every token alongside its text and kind.
/// </summary>
internal sealed record ProceduralJsToken(string Text, ProceduralJsTokenKind Kind, int Line, int Column);
/// <summary>
/// IsConst marks a variable that later assignments must not target.
/// </summary>
internal sealed record ProceduralJsVariable(ProceduralJsType Type, bool IsConst);

/// <summary>
/// Unlike JsFunction, the body is kept as integer positions rather than as text.
/// </summary>
internal sealed record ProceduralJsFunction(string Name, IReadOnlyList<string> Parameters, int KeywordIndex, int BodyStart, int BodyEnd);

/// <summary>One case or default clause of a switch: its statement token range and its label, if any.</summary>
internal sealed record ProceduralJsSwitchSection(int Start, int End, IReadOnlyList<ProceduralJsToken>? Label, bool IsDefault);

/// <summary>A token of the older JavaScriptTranslator.</summary>
internal sealed record JsToken(string Text, JsTokenKind Kind, int Line, int Column);

/// <summary>A top-level function discovered by the older JavaScriptTranslator.</summary>
internal sealed record JsFunction(string Name, IReadOnlyList<string> Parameters, string Body);
