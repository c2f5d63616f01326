namespace JavaScriptCore;

internal sealed record ProceduralJsToken(string Text, ProceduralJsTokenKind Kind, int Line, int Column);
internal sealed record ProceduralJsVariable(ProceduralJsType Type, bool IsConst);

internal sealed record ProceduralJsFunction(string Name, IReadOnlyList<string> Parameters, int KeywordIndex, int BodyStart, int BodyEnd);
