/*
 * Translates a small numeric, procedural subset of JavaScript into C source text. The source is
 * lexed once into a token list that ends in an end sentinel, and Translate rescans that list by
 * resetting _position. A discovery pass records function signatures, and a validation pass walks
 * the program while skipping function bodies. One pass per function then renders its body, and a
 * last pass renders the remaining statements as main. Every pass writes through WriteLine into the
 * shared _output. Values are C doubles, and any unsupported construct throws
 * LanguageSyntaxException with the token's line and column.
 */
using System.Text;
using LanguageCore;

namespace JavaScriptCore;

internal sealed class JavaScriptTranslator(string source)
{
    private readonly string _source = source;
    /// <summary>
    /// Lexing runs in the constructor, so an unterminated string or block comment throws before
    /// Translate is called.
    /// </summary>
    private readonly IReadOnlyList<JsToken> _tokens = Lex(source);
    /// <summary>
    /// DiscoverFunctions appends here and nothing clears it, so a second Translate call on the same
    /// instance finds every name already present and fails as a duplicate.
    /// </summary>
    private readonly List<JsFunction> _functions = [];
    private readonly List<string> _globals = [];
    private readonly StringBuilder _output = new();
    private int _position, _indent;
    private bool _inFunction;

    public string Translate()
    {
        DiscoverFunctions();
        // During this pass _indent is 0 and _inFunction is false, so no declaration is collected
        // as a global and function bodies are only brace-matched by SkipBlock; the rendered text
        // is discarded when _output is cleared below.
        _position = 0; ParseStatements(null); // global initialization to reject unsupported globals.
        var c = new StringBuilder("#include <stddef.h>\n");
        c.AppendLine("void rb_console_write_text(const char *text);");
        c.AppendLine("void rb_console_write_number(double value);");
        c.AppendLine("void rb_console_newline(void);");
        c.AppendLine();
        // Prototypes come before every body, so a function may call itself or a function defined
        // later.
        foreach (var function in _functions) c.Append("double ").Append(function.Name).Append('(').Append(ParameterList(function.Parameters)).AppendLine(");");
        if (_functions.Count > 0) c.AppendLine();
        var globalsAt = c.Length; // globals are file-scope so that functions see them; main assigns them in order.
        var globalEnd = _position;
        foreach (var function in _functions)
        {
            _position = FindFunctionBody(function.Name); _output.Clear(); _indent = 1; _inFunction = true;
            Expect("{"); ParseStatements("}"); Expect("}");
            c.Append("double ").Append(function.Name).Append('(').Append(ParameterList(function.Parameters)).AppendLine(")").AppendLine("{");
            c.Append(_output);
            c.AppendLine("    return 0.0;"); c.AppendLine("}"); c.AppendLine();
        }
        _position = 0; _output.Clear(); _globals.Clear(); _indent = 1; // implicitly rendered global statements are main statements.
        // Function declarations are skipped again here; top-level let, const or var lines become
        // plain assignments inside main, and their names go into _globals.
        _inFunction = false; ParseStatements(null);
        c.AppendLine("int main(void)"); c.AppendLine("{"); c.Append(_output); c.AppendLine("    return 0;"); c.AppendLine("}");
        // This can only happen now, because _globals is filled by the main pass, which runs last;
        // inserting at globalsAt places the definitions between the prototypes and the first
        // function. For example, top-level let n = 3; yields double n; at file scope and n = 3;
        // inside main.
        c.Insert(globalsAt, string.Concat(_globals.Select(name => $"double {name};\n")) + (_globals.Count > 0 ? "\n" : ""));
        _position = globalEnd;
        return c.ToString();
    }

    /// <summary>
    /// Scans raw tokens instead of parsing, so it records a function keyword found anywhere, even
    /// inside another body; ParseFunctionDeclaration rejects such nesting later.
    /// </summary>
    private void DiscoverFunctions()
    {
        for (var i = 0; i < _tokens.Count - 1; i++)
        {
            if (_tokens[i].Text != "function") continue;
            var name = _tokens[i + 1]; if (name.Kind != JsTokenKind.Identifier) Fail("Expected a function name.", name);
            var j = i + 2; if (_tokens[j].Text != "(") Fail("Expected '(' after function name.", _tokens[j]);
            j++; var parameters = new List<string>();
            while (_tokens[j].Text != ")")
            {
                if (_tokens[j].Kind != JsTokenKind.Identifier) Fail("Expected a simple parameter name.", _tokens[j]);
                parameters.Add(_tokens[j++].Text); if (_tokens[j].Text == ",") j++; else if (_tokens[j].Text != ")") Fail("Expected ',' or ')' in parameter list.", _tokens[j]);
            }
            if (_functions.Any(f => f.Name == name.Text)) Fail($"Duplicate function '{name.Text}'.", name);
            _functions.Add(new(name.Text, parameters, string.Empty));
        }
    }

    private int FindFunctionBody(string name)
    {
        for (var i = 0; i < _tokens.Count; i++)
            if (_tokens[i].Text == "function" && _tokens[i + 1].Text == name)
            {
                var j = i + 2; while (_tokens[j].Text != "{") j++;
                return j;
            }
        throw new InvalidOperationException("Function body was not found.");
    }

    /// <summary>
    /// With stop "}" the closing brace is left for the caller's Expect, so reaching the end
    /// sentinel first makes that Expect fail with Expected '}'.
    /// </summary>
    private void ParseStatements(string? stop)
    {
        while (Current.Kind != JsTokenKind.End && (stop is null || !Is(stop)))
        {
            if (Is(";")) Advance();
            else if (Is("function")) ParseFunctionDeclaration();
            else if (Is("let") || Is("const") || Is("var")) ParseDeclaration();
            else if (Is("if")) ParseIf();
            else if (Is("while")) ParseWhile();
            else if (Is("return")) ParseReturn();
            else if (Is("break") || Is("continue")) { WriteLine(Take().Text + ";"); OptionalSemicolon(); }
            else if (Is("{")) ParseBlock();
            else if (Is("class") || Is("new") || Is("this") || Is("super") || Is("async") || Is("await") || Is("=>")) Fail("Object-oriented JavaScript, async code, and closures are outside this procedural subset.", Current);
            else ParseExpressionStatement();
        }
        if (stop is null && Current.Kind != JsTokenKind.End) Fail("Unexpected trailing source.", Current);
    }

    /// <summary>
    /// Outside function bodies this only checks the header against the discovered signature and
    /// skips the body, which Translate renders separately; inside a body any function keyword
    /// fails.
    /// </summary>
    private void ParseFunctionDeclaration()
    {
        var function = Take(); if (_inFunction) Fail("Nested functions and closures are not supported.", function);
        var name = ExpectIdentifier("Expected a function name."); Expect("("); var parameters = new List<string>();
        if (!Is(")")) while (true) { parameters.Add(ExpectIdentifier("Expected a parameter name.").Text); if (!Is(",")) break; Advance(); }
        Expect(")"); var discovered = _functions.FirstOrDefault(f => f.Name == name.Text); if (discovered == null || !discovered.Parameters.SequenceEqual(parameters)) Fail("Invalid or duplicate function declaration.", name); if (!Is("{")) Fail("Expected a function body.", Current);
        SkipBlock();
    }

    /// <summary>
    /// Counts brace depth without looking at the contents; Advance stops at the end sentinel, so an
    /// unclosed block leaves depth above zero and fails at the last consumed token.
    /// </summary>
    private void SkipBlock()
    {
        Expect("{"); var depth = 1;
        while (depth > 0 && Current.Kind != JsTokenKind.End)
        {
            if (Is("{")) depth++; else if (Is("}")) depth--;
            Advance();
        }
        if (depth != 0) Fail("Unterminated block.", Previous);
    }

    /// <summary>
    /// The keyword is skipped without distinction, so const, let and var translate alike; a missing
    /// initializer becomes 0.0, e.g. let x; in a function gives double x = 0.0;.
    /// </summary>
    private void ParseDeclaration()
    {
        Advance(); var name = ExpectIdentifier("Expected a variable name.");
        // Only indent 1 in the main pass counts as global, so declarations inside an if or while
        // block in main, or in any function, stay local doubles.
        var global = !_inFunction && _indent == 1; if (global) _globals.Add(name.Text);
        var declaration = global ? name.Text : $"double {name.Text}";
        if (Is("="))
        {
            Advance(); var expression = ReadExpression(";");
            WriteLine($"{declaration} = {expression};");
        }
        else WriteLine($"{declaration} = 0.0;");
        OptionalSemicolon();
    }

    private void ParseIf()
    {
        // ReadExpression stops at the first ')' at depth zero, so if ((a)) takes (a) as the
        // condition and leaves the outer ')' for Expect.
        Advance(); Expect("("); var condition = ReadExpression(")"); Expect(")"); WriteLine($"if ({condition})");
        ParseControlledStatement();
        // The else branch also needs braces, so else if is rejected and must be written as else {
        // if ... }.
        if (Is("else")) { Advance(); WriteLine("else"); ParseControlledStatement(); }
    }

    private void ParseWhile()
    {
        Advance(); Expect("("); var condition = ReadExpression(")"); Expect(")"); WriteLine($"while ({condition})");
        ParseControlledStatement();
    }

    private void ParseControlledStatement() { if (!Is("{")) Fail("Control-flow bodies must use braces.", Current); ParseBlock(); }
    private void ParseBlock() { Expect("{"); WriteLine("{"); _indent++; ParseStatements("}"); Expect("}"); _indent--; WriteLine("}"); }
    private void ParseReturn() { var keyword = Take(); if (!_inFunction) Fail("return is only valid inside a top-level function.", keyword); WriteLine(Is(";") || Is("}") ? "return 0.0;" : $"return {ReadExpression(";")};"); OptionalSemicolon(); }

    private void ParseExpressionStatement()
    {
        var tokens = ReadExpressionTokens(";"); OptionalSemicolon();
        if (tokens.Count >= 3 && tokens[0].Text == "console" && tokens[1].Text == "." && tokens[2].Text == "log")
        {
            var offset = 3; if (tokens.Count < 5 || tokens[offset].Text != "(" || tokens[^1].Text != ")") Fail("Expected console.log(expression).", tokens[0]);
            // inner holds the tokens between the parenthesis after log and the last token;
            // console.log(a + 1) has 8 tokens, skips 4 and takes 8 - 5 = 3: a, +, 1.
            var inner = tokens.Skip(offset + 1).Take(tokens.Count - offset - 2).ToList();
            // Only a lone string literal is printed as text; any other argument is rendered as a
            // number, so one that mixes a string with numbers fails on its string token.
            if (inner.Count == 1 && inner[0].Kind == JsTokenKind.String) WriteLine($"rb_console_write_text({ToCString(inner[0])});");
            else WriteLine($"rb_console_write_number({RenderExpression(inner)});");
            WriteLine("rb_console_newline();");
            return;
        }
        WriteLine(RenderExpression(tokens) + ";");
    }

    private string ReadExpression(string terminator) => RenderExpression(ReadExpressionTokens(terminator));
    /// <summary>
    /// Parentheses are depth-counted so commas and closing parentheses of calls stay in the
    /// expression; an empty result fails.
    /// </summary>
    private List<JsToken> ReadExpressionTokens(string terminator)
    {
        var result = new List<JsToken>(); var depth = 0;
        while (Current.Kind != JsTokenKind.End)
        {
            if (depth == 0 && Is(terminator)) break;
            if (Is("(")) depth++; else if (Is(")")) depth--;
            result.Add(Take());
        }
        if (result.Count == 0) Fail("Expected an expression.", Current);
        return result;
    }

    private string RenderExpression(IReadOnlyList<JsToken> tokens)
    {
        // An identifier directly followed by '(' must name a discovered function. Tokens are then
        // joined without spaces: true and false become 1 and 0, === and !== become == and !=, and
        // only listed operators, identifiers and numbers pass; a === b gives a==b.
        for (var i = 0; i + 1 < tokens.Count; i++) if (tokens[i].Kind == JsTokenKind.Identifier && tokens[i + 1].Text == "(" && !IsKnownFunction(tokens[i].Text)) Fail($"Unknown function '{tokens[i].Text}'.", tokens[i]);
        var sb = new StringBuilder();
        foreach (var token in tokens)
        {
            if (token.Kind == JsTokenKind.String) Fail("String expressions are not part of this numeric procedural subset.", token);
            if (token.Text == "true") sb.Append('1');
            else if (token.Text == "false") sb.Append('0');
            else if (token.Text == "===") sb.Append("==");
            else if (token.Text == "!==") sb.Append("!=");
            else if (token.Text is "+" or "-" or "*" or "/" or "%" or "(" or ")" or "," or "<" or ">" or "<=" or ">=" or "==" or "!=" or "&&" or "||" or "!" or "=" or "+=" or "-=" or "++" or "--") sb.Append(token.Text);
            else if (token.Kind is JsTokenKind.Identifier or JsTokenKind.Number) sb.Append(token.Text);
            else Fail($"Unsupported expression token '{token.Text}'.", token);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A double-quoted literal is copied as written; a single-quoted one loses its quotes, has
    /// double quotes escaped and backslash pairs doubled, and is wrapped in double quotes, e.g.
    /// 'say "hi"' becomes "say \"hi\"".
    /// </summary>
    private static string ToCString(JsToken token) { if (token.Text[0] == '"') return token.Text; var escaped = token.Text[1..^1].Replace("\\\\", "\\\\\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal); return $"\"{escaped}\""; }
    private bool IsKnownFunction(string name) => _functions.Any(function => function.Name == name);
    /// <summary>
    /// An empty list becomes void; otherwise (a, b) gives double a, double b.
    /// </summary>
    private string ParameterList(IReadOnlyList<string> parameters) => parameters.Count == 0 ? "void" : string.Join(", ", parameters.Select(name => $"double {name}"));

    private void OptionalSemicolon() { if (Is(";")) Advance(); }
    private void WriteLine(string line) => _output.Append(' ', _indent * 4).AppendLine(line);
    private JsToken ExpectIdentifier(string message) { if (Current.Kind != JsTokenKind.Identifier) Fail(message, Current); return Take(); }
    private JsToken Expect(string text) { if (!Is(text)) Fail($"Expected '{text}'.", Current); return Take(); }
    private bool Is(string text) => Current.Text == text;
    /// <summary>
    /// Current and Previous clamp their index, and Advance never passes the last token, so reading
    /// past the end keeps returning the end sentinel instead of throwing.
    /// </summary>
    private JsToken Current => _tokens[Math.Min(_position, _tokens.Count - 1)];
    private JsToken Previous => _tokens[Math.Max(0, _position - 1)];
    private JsToken Take() { var token = Current; Advance(); return token; }
    private void Advance() { if (_position < _tokens.Count - 1) _position++; }
    private void Fail(string message, JsToken token) => throw new LanguageSyntaxException(new(message, token.Line, token.Column, "Error"));

    private static IReadOnlyList<JsToken> Lex(string source)
    {
        var tokens = new List<JsToken>(); var position = 0; var line = 1; var column = 1;
        while (position < source.Length)
        {
            var c = source[position];
            if (char.IsWhiteSpace(c)) { if (c == '\n') { line++; column = 1; } else column++; position++; continue; }
            if (c == '/' && position + 1 < source.Length && source[position + 1] == '/') { while (position < source.Length && source[position] != '\n') { position++; column++; } continue; }
            if (c == '/' && position + 1 < source.Length && source[position + 1] == '*')
            {
                var startLine = line; var startColumn = column; position += 2; column += 2; var closed = false;
                while (position < source.Length)
                {
                    if (source[position] == '*' && position + 1 < source.Length && source[position + 1] == '/') { position += 2; column += 2; closed = true; break; }
                    if (source[position++] == '\n') { line++; column = 1; } else column++;
                }
                if (!closed) throw new LanguageSyntaxException(new("Unterminated comment.", startLine, startColumn, "Error"));
                continue;
            }
            var start = position; var tokenLine = line; var tokenColumn = column;
            if (char.IsLetter(c) || c is '$' or '_') { position++; column++; while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] is '$' or '_')) { position++; column++; } tokens.Add(new(source[start..position], JsTokenKind.Identifier, tokenLine, tokenColumn)); continue; }
            // A sign is absorbed only directly after e or E, so 1.5e-3 is one token while 3-x
            // splits at the minus; the text reaches C unchanged.
            if (char.IsDigit(c)) { position++; column++; while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] is '.' || source[position] is '+' or '-' && source[position - 1] is 'e' or 'E')) { position++; column++; } tokens.Add(new(source[start..position], JsTokenKind.Number, tokenLine, tokenColumn)); continue; }
            if (c is '"' or '\'')
            {
                var quote = c; position++; column++; var closed = false;
                while (position < source.Length) { var d = source[position++]; column++; if (d == '\\' && position < source.Length) { position++; column++; continue; } if (d == quote) { closed = true; break; } if (d == '\n') { line++; column = 1; } }
                if (!closed) throw new LanguageSyntaxException(new("Unterminated string.", tokenLine, tokenColumn, "Error"));
                tokens.Add(new(source[start..position], JsTokenKind.String, tokenLine, tokenColumn)); continue;
            }
            string symbol = new(c, 1);
            // Longest match wins: three-character operators, then two-character ones, else one
            // character, so === is not split into == and =.
            if (position + 2 < source.Length && source[position..(position + 3)] is "===" or "!==") symbol = source[position..(position + 3)];
            else if (position + 1 < source.Length && source[position..(position + 2)] is "=>" or "==" or "!=" or "<=" or ">=" or "&&" or "||" or "+=" or "++" or "-=" or "--") symbol = source[position..(position + 2)];
            tokens.Add(new(symbol, JsTokenKind.Symbol, tokenLine, tokenColumn)); position += symbol.Length; column += symbol.Length;
        }
        tokens.Add(new("<end>", JsTokenKind.End, line, column)); return tokens;
    }
}
