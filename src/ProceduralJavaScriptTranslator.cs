/*
 * Turns source text of a small procedural JavaScript subset into one C translation unit, or throws
 * a LanguageSyntaxException with the line and column of the offending token. The constructor
 * tokenizes everything up front. Translate runs a pre-pass that records each top-level function's
 * token range, then parses the top-level statements into main while jumping over those ranges,
 * then reparses each function body by narrowing the shared cursor pair _position/_end. Emission
 * goes through WriteLine into the shared _output buffer, while a scope stack tracks declared
 * variables with their inferred types, and each helper or header the emitted code calls for is
 * recorded in _helpers. Includes, helper prototypes, function prototypes, definitions and main are
 * assembled only after every body is parsed, because the header list depends on what the bodies
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JavaScriptCore;

/// <summary>
/// Translates the deterministic procedural JavaScript subset into a C
/// translation unit. The frontend deliberately reports unsupported dynamic
/// JavaScript constructs instead of approximating them at runtime.
/// </summary>
internal sealed class ProceduralJavaScriptTranslator
{
    /// <summary>Byte capacity, including the trailing NUL, of emitted line-input buffers.</summary>
    private const int ReadLineCapacity = 1024;

    private readonly string _source;
    /// <summary>
    /// Token list from Lex; its last element is always the End sentinel, which Current and Advance
    /// rely on so that reading past the end keeps yielding that token.
    /// </summary>
    private readonly IReadOnlyList<ProceduralJsToken> _tokens;
    /// <summary>
    /// Top-level functions in source order; this order fixes the order of prototypes and
    /// definitions in the output.
    /// </summary>
    private readonly List<ProceduralJsFunction> _functions = new();
    /// <summary>
    /// Same functions keyed by the token index of their `function` keyword, so the main pass can
    /// recognize a definition at the cursor and jump past its body.
    /// </summary>
    private readonly Dictionary<int, ProceduralJsFunction> _functionsByKeyword = new();
    /// <summary>
    /// Filled by RequireHelper while bodies are emitted and read by EmitRuntimeDeclarations at the
    /// very end, so it is complete only after every body has been parsed.
    /// </summary>
    private readonly HashSet<string> _helpers = new();
    /// <summary>
    /// Body text of whatever is being emitted now: first the statements of main, then, after being
    /// cleared, one function body at a time.
    /// </summary>
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Lexical scope stack mapping JavaScript names to type and const-ness; the innermost scope is
    /// the last entry.
    /// </summary>
    private readonly List<Dictionary<string, ProceduralJsVariable>> _scopes = new();
    /// <summary>
    /// Cursor into _tokens; it is moved back and forth when function bodies and switch sections are
    /// reparsed.
    /// </summary>
    private int _position;
    /// <summary>
    /// Exclusive stop index for the cursor: AtEnd turns true once _position reaches it. It is the
    /// End sentinel for main, the closing brace for a function body, and the section end inside a
    /// switch.
    /// </summary>
    private int _end;
    /// <summary>
    /// Nesting level of emitted C; WriteLine indents four spaces per level.
    /// </summary>
    private int _indent;
    /// <summary>
    /// Count of enclosing loops; continue requires it to be positive, and break requires it or
    /// _switchDepth to be positive.
    /// </summary>
    private int _loopDepth;
    private int _switchDepth;
    /// <summary>
    /// True while a function body is parsed; enables return and the check for statements after a
    /// guaranteed return.
    /// </summary>
    private bool _inFunction;
    /// <summary>
    /// Counter for unique switch temporaries; it is never reset, so names stay unique across main
    /// and all functions in one output.
    /// </summary>
    private int _temporary;

    public ProceduralJavaScriptTranslator(string source)
    {
        _source = source;
        // Tokenizing here means lexical errors such as an unterminated string or comment, or a bad
        // exponent, surface from the constructor before Translate runs.
        _tokens = Lex(source);
        _end = _tokens.Count - 1;
    }

    /// <summary>Discovers top-level functions and emits the procedural program.</summary>
    public string Translate()
    {
        // Must come first: the main pass needs _functionsByKeyword to skip bodies, and
        // RenderExpression checks calls against _functions, so a call may appear before the called
        // function's definition.
        DiscoverFunctions();
        // Reset the cursor and stop bound for the top-level pass; indent 1 puts statements inside
        // main's braces.
        _position = 0;
        _end = _tokens.Count - 1;
        _indent = 1;
        _inFunction = false;
        // Global scope for top-level variables; it is dropped by _scopes.Clear below, so function
        // bodies never see these names.
        PushScope();

        while (!AtEnd)
        {
            if (Is(";"))
            {
                Advance();
                continue;
            }

            // A definition found by DiscoverFunctions: resume right after its closing brace, since
            // its body is translated separately below.
            if (_functionsByKeyword.TryGetValue(_position, out ProceduralJsFunction function))
            {
                _position = function.BodyEnd + 1;
                continue;
            }

            // Whether a top-level statement guarantees a return does not matter here, because
            // ParseReturn rejects return outside functions.
            ParseStatement();
        }

        // Save main's text before _output is reused for function bodies.
        string main = _output.ToString();
        StringBuilder definitions = new();
        foreach (ProceduralJsFunction function in _functions)
        {
            _output.Clear();
            // Narrow the cursor to the tokens strictly between the body's braces: BodyStart is the
            // '{' and BodyEnd the matching '}', which becomes the exclusive stop.
            _position = function.BodyStart + 1;
            _end = function.BodyEnd;
            _indent = 1;
            _inFunction = true;
            _loopDepth = 0;
            _switchDepth = 0;
            // A fresh scope stack per function: at the start only its parameters, all typed as
            // non-const numbers, are visible.
            _scopes.Clear();
            PushScope();
            foreach (string parameter in function.Parameters)
            {
                Declare(parameter, new ProceduralJsVariable(ProceduralJsType.Number, false), _tokens[function.KeywordIndex]);
            }

            // True when the body's last statement guarantees a return; for example `if (x) {
            // return 1; } else { return 2; }` yields true, so no fallback return is appended.
            bool alwaysReturns = ParseStatements();
            definitions.Append("static double ").Append(FunctionName(function.Name)).Append('(').Append(ParameterList(function.Parameters)).AppendLine(")");
            definitions.AppendLine("{");
            foreach (string parameter in function.Parameters)
            {
                // Casting each parameter to void marks it as used, so a C compiler does not warn
                // when the body ignores it.
                definitions.Append("    (void)").Append(VariableName(parameter)).AppendLine(";");
            }
            definitions.Append(_output);
            // Bodies that can fall off the end return 0.0, since every emitted function returns
            // double.
            if (!alwaysReturns)
            {
                definitions.AppendLine("    return 0.0;");
            }
            definitions.AppendLine("}");
            definitions.AppendLine();
        }

        StringBuilder result = new();
        // Runs only now because _helpers is filled while the bodies above are emitted.
        EmitRuntimeDeclarations(result);
        foreach (ProceduralJsFunction function in _functions)
        {
            // Prototypes precede all definitions, so functions can call each other regardless of
            // their order in the source.
            result.Append("static double ").Append(FunctionName(function.Name)).Append('(')
                .Append(ParameterList(function.Parameters)).AppendLine(");");
        }

        if (_functions.Count > 0)
        {
            result.AppendLine();
        }

        result.Append(definitions);
        result.AppendLine("int main(void)");
        result.AppendLine("{");
        foreach (ProceduralJsFunction function in _functions)
        {
            // Referencing each static function in main marks it as used for the C compiler even
            // when no code calls it.
            result.Append("    (void)").Append(FunctionName(function.Name)).AppendLine(";");
        }

        result.Append(main);
        result.AppendLine("    return 0;");
        result.AppendLine("}");
        return result.ToString();
    }

    /// <summary>Writes minimal runtime declarations used by emitted code.</summary>
    private void EmitRuntimeDeclarations(StringBuilder result)
    {
        // Headers are chosen by helper name: fmod needs math.h, snprintf stdio.h, strcmp string.h,
        // and the read-line prototype needs stddef.h for size_t.
        if (_helpers.Contains("fmod"))
        {
            result.AppendLine("#include <math.h>");
        }
        if (_helpers.Contains("rb_console_read_line"))
        {
            result.AppendLine("#include <stddef.h>");
        }
        if (_helpers.Contains("snprintf"))
        {
            result.AppendLine("#include <stdio.h>");
        }
        if (_helpers.Contains("strcmp"))
        {
            result.AppendLine("#include <string.h>");
        }

        // result is empty on entry, so a blank line follows only if some include was written.
        if (result.Length > 0)
        {
            result.AppendLine();
        }

        // Console helpers are declared as static prototypes, each only when the emitted code calls
        // it.
        if (_helpers.Contains("rb_console_write_text"))
        {
            result.AppendLine("static void rb_console_write_text(const char *text);");
        }
        if (_helpers.Contains("rb_console_write_number"))
        {
            result.AppendLine("static void rb_console_write_number(double value);");
        }
        if (_helpers.Contains("rb_console_newline"))
        {
            result.AppendLine("static void rb_console_newline(void);");
        }
        if (_helpers.Contains("rb_console_read_line"))
        {
            result.AppendLine("static int rb_console_read_line(char *buffer, size_t capacity);");
        }
        if (_helpers.Count > 0)
        {
            result.AppendLine();
        }
    }

    /// <summary>Finds top-level function definitions before main execution.</summary>
    private void DiscoverFunctions()
    {
        // Brace depth of the scan; only `function` keywords at depth 0 are definitions, and nested
        // ones are left for ParseStatement to reject. String tokens keep their quotes, so braces
        // inside literals are never counted.
        int brace = 0;
        // The bound stops before the End sentinel, so index + 1 is always a valid token.
        for (int index = 0; index < _tokens.Count - 1; index++)
        {
            ProceduralJsToken token = _tokens[index];
            if (token.Text == "{")
            {
                brace++;
                continue;
            }
            if (token.Text == "}")
            {
                brace--;
                continue;
            }
            if (token.Text != "function" || brace != 0)
            {
                continue;
            }

            ProceduralJsToken name = _tokens[index + 1];
            if (name.Kind != ProceduralJsTokenKind.Identifier)
            {
                Fail("Expected a top-level function name.", name);
            }
            if (_tokens[index + 2].Text != "(")
            {
                Fail("Expected '(' after function name.", _tokens[index + 2]);
            }

            List<string> parameters = new();
            int parameterIndex = index + 3;
            HashSet<string> parameterNames = new(StringComparer.Ordinal);
            // Each pass reads one identifier and then requires ',' or ')'; Fail throws, so any
            // error ends the scan. For `(a, b)` the loop adds a, skips the comma, adds b and stops
            // at ')'.
            while (parameterIndex < _tokens.Count && _tokens[parameterIndex].Text != ")")
            {
                ProceduralJsToken parameter = _tokens[parameterIndex++];
                if (parameter.Kind != ProceduralJsTokenKind.Identifier)
                {
                    Fail("Function parameters must be simple names.", parameter);
                }
                if (!parameterNames.Add(parameter.Text))
                {
                    Fail("Duplicate parameter '" + parameter.Text + "'.", parameter);
                }
                parameters.Add(parameter.Text);
                if (_tokens[parameterIndex].Text == ",")
                {
                    parameterIndex++;
                }
                else if (_tokens[parameterIndex].Text != ")")
                {
                    Fail("Expected ',' or ')' in parameter list.", _tokens[parameterIndex]);
                }
            }
            if (_tokens[parameterIndex].Text != ")")
            {
                Fail("Unterminated function parameter list.", _tokens[parameterIndex]);
            }
            parameterIndex++;
            if (_tokens[parameterIndex].Text != "{")
            {
                Fail("Expected a braced function body.", _tokens[parameterIndex]);
            }

            // bodyStart indexes the '{'; the loop counts nested braces until depth returns to 0,
            // so `{ if (a) { } }` goes 1, 2, 1, 0.
            int bodyStart = parameterIndex;
            int depth = 1;
            parameterIndex++;
            while (parameterIndex < _tokens.Count && depth > 0)
            {
                if (_tokens[parameterIndex].Text == "{")
                {
                    depth++;
                }
                else if (_tokens[parameterIndex].Text == "}")
                {
                    depth--;
                }
                parameterIndex++;
            }
            if (depth != 0)
            {
                Fail("Unterminated function body.", _tokens[bodyStart]);
            }

            // After the loop the index sits one past the closing brace, so the brace itself is at
            // parameterIndex - 1.
            int bodyEnd = parameterIndex - 1;
            if (_functions.Any(existing => existing.Name == name.Text))
            {
                Fail("Duplicate function '" + name.Text + "'.", name);
            }
            ProceduralJsFunction function = new(name.Text, parameters, index, bodyStart, bodyEnd);
            _functions.Add(function);
            _functionsByKeyword.Add(index, function);
            // Jump past the body, so its braces and any nested `function` tokens are never seen by
            // this scan and the brace counter stays 0.
            index = bodyEnd;
        }
    }

    /// <summary>Parses statements until end or until the current scope closes.</summary>
    private bool ParseStatements()
    {
        // Holds whether the statement just parsed guarantees a return; the method's result is that
        // of the last statement. Parsing runs to the stop bound _end, which callers set to the
        // region being translated.
        bool alwaysReturns = false;
        while (!AtEnd)
        {
            if (_inFunction && alwaysReturns)
            {
                Fail("Unreachable statement after a guaranteed return.", Current);
            }
            alwaysReturns = ParseStatement();
        }
        return alwaysReturns;
    }

    /// <summary>Parses one statement and reports whether it guarantees a return.</summary>
    private bool ParseStatement()
    {
        // Dispatch is on the current token's text only. The result is true just for return, an if
        // whose branches both return, or a block whose last statement returns; loops and switches
        // report false even when they contain returns, so such a function still gets the fallback
        // return.
        if (Is(";"))
        {
            Advance();
            return false;
        }
        if (Is("let") || Is("const") || Is("var"))
        {
            ParseDeclaration();
            return false;
        }
        if (Is("if"))
        {
            return ParseIf();
        }
        if (Is("while"))
        {
            ParseWhile();
            return false;
        }
        if (Is("for"))
        {
            ParseFor();
            return false;
        }
        if (Is("switch"))
        {
            ParseSwitch();
            return false;
        }
        if (Is("return"))
        {
            ParseReturn();
            return true;
        }
        if (Is("break"))
        {
            ParseBreak();
            return false;
        }
        if (Is("continue"))
        {
            ParseContinue();
            return false;
        }
        if (Is("{"))
        {
            return ParseBlock();
        }
        if (Is("function"))
        {
            Fail("Nested functions are unsupported; closures capturing mutable outer state cannot be translated.", Current);
        }
        if (Is("class"))
        {
            Fail("Classes are not supported by this procedural JavaScript frontend.", Current);
        }
        if (Is("new"))
        {
            Fail("The 'new' operator is not supported by this procedural JavaScript frontend.", Current);
        }
        if (Is("this"))
        {
            Fail("'this' is not supported by this procedural JavaScript frontend.", Current);
        }
        if (Is("=>"))
        {
            Fail("Arrow functions and closures capturing mutable outer state are not supported.", Current);
        }

        // Anything else is console output, an assignment or a bare expression such as a call or
        // `i++`.
        ParseExpressionStatement();
        return false;
    }

    /// <summary>Parses scalar and array declarations.</summary>
    private void ParseDeclaration()
    {
        // var, let and const are handled alike, except that const requires an initializer and is
        // refused as an assignment target.
        bool isConst = Take().Text == "const";
        ProceduralJsToken name = ExpectIdentifier("Expected a variable name.");
        IReadOnlyList<ProceduralJsToken>? initializer = null;
        if (Is("="))
        {
            Advance();
            // The initializer runs to the top-level ';' or an enclosing '}', leaving that token
            // unconsumed for OptionalSemicolon or the enclosing block.
            initializer = ReadUntilStatementEnd();
        }
        else if (isConst)
        {
            Fail("const declarations require an initializer.", name);
        }

        OptionalSemicolon();
        // An initializer starting with '[' is an array literal; the elements between the brackets
        // are split on top-level commas.
        if (initializer != null && initializer.Count > 0 && initializer[0].Text == "[")
        {
            if (initializer[^1].Text != "]")
            {
                Fail("Unterminated array initializer.", initializer[0]);
            }
            ProceduralJsToken[] body = initializer.Skip(1).Take(initializer.Count - 2).ToArray();
            if (body.Length == 0)
            {
                Fail("Arrays must be initialized with at least one element so their type is known.", name);
            }
            IReadOnlyList<IReadOnlyList<ProceduralJsToken>> elements = SplitTopLevel(body, ",");
            if (elements.Any(value => value.Count == 0))
            {
                Fail("Array initializers cannot contain empty elements.", name);
            }
            // The first element fixes the element type and every other element must infer the same
            // type, so `[1, true]` fails because Number and Boolean differ.
            ProceduralJsType elementType = InferType(elements[0]);
            if (elementType is ProceduralJsType.NumberArray or ProceduralJsType.StringArray or ProceduralJsType.BooleanArray)
            {
                Fail("Nested arrays are not supported.", elements[0][0]);
            }
            foreach (IReadOnlyList<ProceduralJsToken> element in elements)
            {
                if (InferType(element) != elementType)
                {
                    Fail("Array initializers must contain values of one homogeneous type.", element[0]);
                }
            }
            ProceduralJsType arrayType = elementType switch
            {
                ProceduralJsType.Number => ProceduralJsType.NumberArray,
                ProceduralJsType.String => ProceduralJsType.StringArray,
                _ => ProceduralJsType.BooleanArray
            };
            Declare(name.Text, new ProceduralJsVariable(arrayType, isConst), name);
            // String arrays become two-dimensional char arrays with one ReadLineCapacity buffer
            // per element and never get const, because non-literal elements are written by
            // snprintf after the declaration; numeric and boolean arrays use their scalar C type.
            // For example `let a = [1, 2];` emits `double js_a[2] = { 1.0, 2.0 };`.
            string cType = elementType == ProceduralJsType.String ? "char" : (isConst ? "const " : "") + CType(elementType);
            string cName = VariableName(name.Text);
            string capacity = elementType == ProceduralJsType.String ? "[" + ReadLineCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]" : "";
            WriteLine(cType + " " + cName + "[" + elements.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]" + capacity + " = { " +
                string.Join(", ", elements.Select(element => IsStringCopy(elementType, element) ? "\"\"" : RenderExpression(element))) + " };");
            for (int index = 0; index < elements.Count; index++)
            {
                if (IsStringCopy(elementType, elements[index]))
                {
                    WriteStringCopy(cName + "[" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]", RenderExpression(elements[index]));
                }
            }
            WriteLine("(void)" + cName + ";");
            return;
        }

        // A scalar without an initializer is a number, matching the `= 0.0` default emitted later.
        ProceduralJsType type = initializer == null ? ProceduralJsType.Number : InferType(initializer);
        if (type is ProceduralJsType.NumberArray or ProceduralJsType.StringArray or ProceduralJsType.BooleanArray)
        {
            Fail("Array declarations must use an initialized array literal.", name);
        }
        Declare(name.Text, new ProceduralJsVariable(type, isConst), name);
        EmitVariableDeclaration(name.Text, type, isConst, initializer);
    }

    /// <summary>Emits the C declaration for a scalar value or fixed string buffer.</summary>
    private void EmitVariableDeclaration(string name, ProceduralJsType type, bool isConst, IReadOnlyList<ProceduralJsToken>? initializer)
    {
        string variable = VariableName(name);
        if (type == ProceduralJsType.String)
        {
            // Three string cases: readline() reads into the variable's own buffer, a non-literal
            // value such as another variable or an array element is copied into it, and a literal
            // is pointed to directly.
            bool readline = IsReadline(initializer);
            bool copy = !readline && initializer != null && IsStringCopy(type, initializer);
            // Every mutable string gets a `<name>_buffer`, because later readline or copy
            // assignments write into that buffer and repoint the variable at it; a const literal
            // gets none. For example `let s = "hi";` emits a 1024-byte js_s_buffer and a pointer
            // js_s set to the literal.
            if (!isConst || copy)
            {
                WriteLine("char " + variable + "_buffer[" + ReadLineCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]; ");
                if (!readline)
                {
                    WriteLine("(void)" + variable + "_buffer;");
                }
            }

            if (readline)
            {
                RequireHelper("rb_console_read_line");
                // A const readline string skipped the buffer above, so it is declared here before
                // being filled at runtime.
                if (isConst)
                {
                    WriteLine("char " + variable + "_buffer[" + ReadLineCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]; ");
                }
                WriteLine("const char *" + (isConst ? " const " : " ") + variable + " = " + variable + "_buffer;");
                // A zero result from rb_console_read_line leaves the variable as an empty string.
                WriteLine("if (!rb_console_read_line(" + variable + "_buffer, sizeof " + variable + "_buffer)) " +
                    variable + "_buffer[0] = '\\0';");
            }
            else
            {
                string value = initializer == null ? "\"\"" : RenderExpression(initializer);
                if (copy)
                {
                    WriteStringCopy(variable + "_buffer", value);
                }
                // Const variables become `const char * const`, so C rejects reassigning the
                // pointer as well.
                WriteLine("const char *" + (isConst ? " const " : " ") + variable + " = " + (copy ? variable + "_buffer" : value) + ";");
            }
            WriteLine("(void)" + variable + ";");
            return;
        }

        // Numbers map to double and booleans to int; without an initializer they start at 0.0 or
        // 0.
        string declaration = (isConst ? "const " : "") + CType(type) + " " + variable;
        if (initializer != null)
        {
            declaration += " = " + RenderExpression(initializer);
        }
        else
        {
            declaration += type == ProceduralJsType.Boolean ? " = 0" : " = 0.0";
        }
        WriteLine(declaration + ";");
        WriteLine("(void)" + variable + ";");
    }

    /// <summary>Parses an if statement with a braced body.</summary>
    private bool ParseIf()
    {
        Advance();
        Expect("(");
        IReadOnlyList<ProceduralJsToken> condition = ReadUntilTopLevel(")");
        Expect(")");
        // Conditions are only rendered, never type-inferred, so any expression RenderExpression
        // accepts can appear here.
        WriteLine("if (" + RenderExpression(condition) + ")");
        bool thenReturns = ParseControlledStatement();
        if (Is("else"))
        {
            Advance();
            WriteLine("else");
            // else if recurses, so a chain guarantees a return only when every branch returns and
            // the chain ends in a plain else.
            bool elseReturns = Is("if") ? ParseIf() : ParseControlledStatement();
            return thenReturns && elseReturns;
        }
        // Without else the condition may be false, so no return is guaranteed.
        return false;
    }

    /// <summary>Parses a while statement with a braced body.</summary>
    private void ParseWhile()
    {
        Advance();
        Expect("(");
        IReadOnlyList<ProceduralJsToken> condition = ReadUntilTopLevel(")");
        Expect(")");
        WriteLine("while (" + RenderExpression(condition) + ")");
        // The depth count lets break and continue inside the body pass their checks; it is
        // restored after the body.
        _loopDepth++;
        ParseControlledStatement();
        _loopDepth--;
    }

    /// <summary>Parses a bounded three-section for loop.</summary>
    private void ParseFor()
    {
        Advance();
        Expect("(");
        // Scope for the loop variable, popped after the body, matching the scope of the C
        // for-declaration.
        PushScope();
        string initializer = string.Empty;
        if (!Is(";"))
        {
            if (Is("let") || Is("const") || Is("var"))
            {
                initializer = ParseForInitializerDeclaration();
            }
            else
            {
                initializer = RenderExpression(ReadUntilTopLevel(";"));
            }
        }
        Expect(";");
        // An empty condition becomes `1`, an endless loop, and an empty update section is emitted
        // empty.
        IReadOnlyList<ProceduralJsToken> condition = Is(";") ? new List<ProceduralJsToken>() : ReadUntilTopLevel(";");
        Expect(";");
        IReadOnlyList<ProceduralJsToken> iterator = Is(")") ? new List<ProceduralJsToken>() : ReadUntilTopLevel(")");
        Expect(")");

        string conditionText = condition.Count == 0 ? "1" : RenderExpression(condition);
        string iteratorText = iterator.Count == 0 ? string.Empty : RenderExpression(iterator);
        // For example `for (let i = 0; i < 3; i += 1)` emits `for (double js_i = 0.0; js_i<3.0;
        // js_i+=1.0)`.
        WriteLine("for (" + initializer + "; " + conditionText + "; " + iteratorText + ")");
        _loopDepth++;
        ParseControlledStatement();
        _loopDepth--;
        PopScope();
    }

    /// <summary>Emits a for-loop declaration without the trailing semicolon.</summary>
    private string ParseForInitializerDeclaration()
    {
        ProceduralJsToken keyword = Take();
        ProceduralJsToken name = ExpectIdentifier("Expected a loop variable name.");
        if (Is("["))
        {
            Fail("Array declarations are not supported in a for initializer.", Current);
        }

        IReadOnlyList<ProceduralJsToken>? initializer = null;
        if (Is("="))
        {
            Advance();
            initializer = ReadUntilTopLevel(";");
        }
        else if (keyword.Text == "const")
        {
            Fail("const declarations require an initializer.", name);
        }

        ProceduralJsType type = initializer == null ? ProceduralJsType.Number : InferType(initializer);
        // Only numbers and booleans are allowed; their C types from CType are double and int.
        if (type != ProceduralJsType.Number && type != ProceduralJsType.Boolean)
        {
            Fail("for-loop variables must be numeric or boolean.", name);
        }
        Declare(name.Text, new ProceduralJsVariable(type, keyword.Text == "const"), name);
        // No initializer gives `= 0`; the returned text has no semicolon because ParseFor joins
        // the three sections itself.
        return CType(type) + " " + VariableName(name.Text) + (initializer == null ? " = 0" : " = " + RenderExpression(initializer));
    }

    /// <summary>Parses constant numeric or boolean switch cases.</summary>
    private void ParseSwitch()
    {
        // Works in two passes: first it only scans, recording each section's token range and
        // label; after checking types it emits a lookup of the matching section index and a C
        // switch over those indexes, reparsing each section's tokens in place.
        ProceduralJsToken keyword = Take();
        Expect("(");
        IReadOnlyList<ProceduralJsToken> selector = ReadUntilTopLevel(")");
        Expect(")");
        Expect("{");

        List<ProceduralJsSwitchSection> sections = new();
        bool hasDefault = false;
        while (!AtEnd && !Is("}"))
        {
            bool isDefault = false;
            IReadOnlyList<ProceduralJsToken>? label = null;
            if (Is("case"))
            {
                Advance();
                // A case label runs to the top-level ':'; InferType here checks early that the
                // names in it exist.
                label = ReadUntilTopLevel(":");
                if (label.Count == 0)
                {
                    Fail("Expected a case value.", Current);
                }
                InferType(label);
            }
            else if (Is("default"))
            {
                ProceduralJsToken defaultToken = Take();
                if (hasDefault)
                {
                    Fail("A switch may contain only one default clause.", defaultToken);
                }
                hasDefault = true;
                isDefault = true;
            }
            else
            {
                Fail("Expected case, default, or '}' in switch.", Current);
            }
            Expect(":");

            // Collect the section without emitting: stop at a case, default or '}' at brace depth
            // 0, so braces of nested blocks do not end the section.
            int start = _position;
            int depth = 0;
            while (!AtEnd)
            {
                if (depth == 0 && (Is("case") || Is("default") || Is("}")))
                {
                    break;
                }
                if (Is("{"))
                {
                    depth++;
                }
                else if (Is("}"))
                {
                    depth--;
                }
                Advance();
            }
            // Start and End are token indexes; End is the exclusive stop used when the section is
            // reparsed.
            sections.Add(new ProceduralJsSwitchSection(start, _position, label, isDefault));
        }
        Expect("}");

        // Remember where the switch ends, because reparsing the sections moves the cursor back.
        int afterSwitch = _position;
        ProceduralJsType selectorType = InferType(selector);
        if (selectorType != ProceduralJsType.Number && selectorType != ProceduralJsType.Boolean)
        {
            Fail("switch currently supports numeric and boolean selectors.", keyword);
        }
        foreach (ProceduralJsSwitchSection section in sections.Where(section => !section.IsDefault))
        {
            ProceduralJsType caseType = InferType(section.Label!);
            if (caseType != ProceduralJsType.Number && caseType != ProceduralJsType.Boolean)
            {
                Fail("switch case labels must be numeric or boolean.", section.Label![0]);
            }
        }

        // Two fresh temporaries per switch: the selector evaluated once as a double, and the index
        // of the chosen section, -1 while none matched.
        string selectorName = "js_switch_value_" + _temporary++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string activeName = "js_switch_case_" + _temporary++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        int defaultIndex = sections.FindIndex(section => section.IsDefault);
        WriteLine("{");
        _indent++;
        WriteLine("double " + selectorName + " = (double)(" + RenderExpression(selector) + ");");
        WriteLine("int " + activeName + " = -1;");
        // Labels are tested in source order and the `< 0` guard keeps the first match; since &&
        // short-circuits, later label expressions are not evaluated once one matched.
        for (int index = 0; index < sections.Count; index++)
        {
            ProceduralJsSwitchSection section = sections[index];
            if (!section.IsDefault)
            {
                WriteLine("if (" + activeName + " < 0 && " + selectorName + " == (double)(" +
                    RenderExpression(section.Label!) + ")) " + activeName + " = " +
                    index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";");
            }
        }
        // Default is chosen only when no case matched, wherever it appears. For `switch (x) { case
        // 1: ... default: ... case 2: ... }` the index is 2 when x is 2 and 1 when x is 7.
        if (defaultIndex >= 0)
        {
            WriteLine("if (" + activeName + " < 0) " + activeName + " = " + defaultIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";");
        }
        // C cases are numbered by section position in source order, so a section without break
        // falls through into the next JavaScript section, as in JavaScript.
        WriteLine("switch (" + activeName + ")");
        WriteLine("{");
        _indent++;
        _switchDepth++;
        for (int sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
        {
            ProceduralJsSwitchSection section = sections[sectionIndex];
            WriteLine("case " + sectionIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":");
            WriteLine("{");
            _indent++;
            // Each section gets its own scope and C braces, so a name declared in one section is
            // not visible in the next.
            PushScope();
            // Narrow the cursor to this section's tokens; its statements are parsed up to the
            // recorded end.
            int outerEnd = _end;
            _end = section.End;
            _position = section.Start;
            ParseStatements();
            _end = outerEnd;
            PopScope();
            _indent--;
            WriteLine("}");
        }
        // The -1 arm covers no match when there is no default; both remaining arms do nothing.
        WriteLine("case -1:");
        WriteLine("break;");
        WriteLine("default:");
        WriteLine("break;");
        _switchDepth--;
        _indent--;
        WriteLine("}");
        _indent--;
        WriteLine("}");
        // Continue after the switch's closing brace.
        _position = afterSwitch;
    }

    /// <summary>Parses a return statement in the valid emitted function context.</summary>
    private void ParseReturn()
    {
        ProceduralJsToken keyword = Take();
        if (!_inFunction)
        {
            Fail("return is only valid inside a top-level function.", keyword);
        }
        // A bare return, with ';' or the closing brace next, returns 0.0.
        if (Is(";") || Is("}"))
        {
            WriteLine("return 0.0;");
        }
        else
        {
            IReadOnlyList<ProceduralJsToken> value = ReadUntilStatementEnd();
            // Values must infer as number or boolean; booleans become 1.0 or 0.0 through the
            // double cast.
            if (InferType(value) != ProceduralJsType.Number && InferType(value) != ProceduralJsType.Boolean)
            {
                Fail("Top-level functions return numeric values only.", value[0]);
            }
            WriteLine("return (double)(" + RenderExpression(value) + ");");
        }
        OptionalSemicolon();
    }

    /// <summary>Parses a loop or switch break statement.</summary>
    private void ParseBreak()
    {
        ProceduralJsToken keyword = Take();
        // Inside a JavaScript switch the emitted break leaves the C switch over section indexes,
        // matching what break does in JavaScript.
        if (_loopDepth == 0 && _switchDepth == 0)
        {
            Fail("break is only valid inside a loop or switch.", keyword);
        }

        WriteLine("break;");
        OptionalSemicolon();
    }

    /// <summary>Parses a loop continue statement.</summary>
    private void ParseContinue()
    {
        ProceduralJsToken keyword = Take();
        // _switchDepth is not consulted: a continue in a switch inside a loop reaches the C loop,
        // as in JavaScript, but a switch alone is not enough.
        if (_loopDepth == 0)
        {
            Fail("continue is only valid inside a loop.", keyword);
        }
        WriteLine("continue;");
        OptionalSemicolon();
    }

    /// <summary>Parses the body of a control-flow statement, which must be braced.</summary>
    private bool ParseControlledStatement()
    {
        // Requiring braces means every emitted body is a C block with its own scope.
        if (!Is("{"))
        {
            Fail("Control-flow bodies must use braces.", Current);
        }
        return ParseBlock();
    }

    /// <summary>Parses a braced body that may define a variable scope.</summary>
    private bool ParseBlock()
    {
        Expect("{");
        WriteLine("{");
        _indent++;
        // A block is a new scope, so redeclaring an outer name here shadows it, mirroring C block
        // scoping.
        PushScope();
        bool alwaysReturns = false;
        // Stops at the matching '}' because nested blocks consume their own braces; AtEnd guards
        // against running past _end.
        while (!AtEnd && !Is("}"))
        {
            if (_inFunction && alwaysReturns)
            {
                Fail("Unreachable statement after a guaranteed return.", Current);
            }
            alwaysReturns = ParseStatement();
        }
        Expect("}");
        PopScope();
        _indent--;
        WriteLine("}");
        return alwaysReturns;
    }

    /// <summary>Parses console output, assignment, or another expression statement.</summary>
    private void ParseExpressionStatement()
    {
        IReadOnlyList<ProceduralJsToken> tokens = ReadUntilStatementEnd();
        OptionalSemicolon();
        // console.log(args) is matched by shape: for `console.log(a, "b")` dropping the leading
        // four tokens and the trailing ')' from the eight leaves `a , "b"`.
        if (tokens.Count >= 3 && (tokens[0].Text, tokens[1].Text, tokens[2].Text) == ("console", ".", "log"))
        {
            if (tokens.Count < 5 || tokens[3].Text != "(" || tokens[^1].Text != ")")
            {
                Fail("Expected console.log(...).", tokens[0]);
            }
            IReadOnlyList<ProceduralJsToken> arguments = tokens.Skip(4).Take(tokens.Count - 5).ToArray();
            EmitPrintArguments(SplitTopLevel(arguments, ","), tokens[0]);
            return;
        }
        // print(args) is handled the same way, dropping `print (` and the final ')'.
        if (tokens.Count >= 3 && (tokens[0].Text, tokens[1].Text, tokens[^1].Text) == ("print", "(", ")"))
        {
            IReadOnlyList<ProceduralJsToken> arguments = tokens.Skip(2).Take(tokens.Count - 3).ToArray();
            EmitPrintArguments(SplitTopLevel(arguments, ","), tokens[0]);
            return;
        }
        // Assignments are tried before the plain fallback so that string and array targets get
        // copies and type checks.
        if (TryEmitAssignment(tokens))
        {
            return;
        }
        if (tokens.Any(token => token.Text == "readline"))
        {
            Fail("readline() is supported as a string declaration or assignment initializer.",
                tokens.First(token => token.Text == "readline"));
        }
        // Remaining expressions, such as calls or `i++`, become C expression statements.
        WriteLine(RenderExpression(tokens) + ";");
    }

    /// <summary>Emits a readable numeric or string print, joined with spaces.</summary>
    private void EmitPrintArguments(IReadOnlyList<IReadOnlyList<ProceduralJsToken>> arguments, ProceduralJsToken origin)
    {
        // SplitTopLevel returns one empty piece when there are no tokens, so `console.log()`
        // prints only the newline.
        if (arguments.Count == 1 && arguments[0].Count == 0)
        {
            arguments = Array.Empty<IReadOnlyList<ProceduralJsToken>>();
        }
        if (arguments.Any(argument => argument.Count == 0))
        {
            Fail("Print arguments cannot be empty.", origin);
        }
        for (int index = 0; index < arguments.Count; index++)
        {
            // Arguments are separated by one space, and the line always ends with a newline.
            if (index > 0)
            {
                RequireHelper("rb_console_write_text");
                WriteLine("rb_console_write_text(\" \");");
            }
            IReadOnlyList<ProceduralJsToken> argument = arguments[index];
            ProceduralJsType type = InferType(argument);
            string expression = RenderExpression(argument);
            if (type == ProceduralJsType.String)
            {
                RequireHelper("rb_console_write_text");
                WriteLine("rb_console_write_text(" + expression + ");");
            }
            else if (type == ProceduralJsType.Boolean)
            {
                RequireHelper("rb_console_write_text");
                // Booleans are int in C, so they are printed as the words true and false.
                WriteLine("if (" + expression + ") rb_console_write_text(\"true\"); else rb_console_write_text(\"false\");");
            }
            else if (type is ProceduralJsType.NumberArray or ProceduralJsType.StringArray or ProceduralJsType.BooleanArray)
            {
                Fail("Log an array element rather than an entire array.", argument[0]);
            }
            else
            {
                RequireHelper("rb_console_write_number");
                // Anything else is numeric and cast to double for the number writer.
                WriteLine("rb_console_write_number((double)(" + expression + ")); ");
            }
        }
        RequireHelper("rb_console_newline");
        WriteLine("rb_console_newline();");
    }

    /// <summary>Attempts to emit an assignment or compound assignment statement.</summary>
    private bool TryEmitAssignment(IReadOnlyList<ProceduralJsToken> expression)
    {
        // The first assignment operator outside brackets splits the statement: everything before
        // it is the target and everything after it is the value.
        int assignment = FindTopLevelAssignment(expression);
        if (assignment < 0)
        {
            return false;
        }
        IReadOnlyList<ProceduralJsToken> target = expression.Take(assignment).ToArray();
        IReadOnlyList<ProceduralJsToken> value = expression.Skip(assignment + 1).ToArray();
        if (value.Count == 0)
        {
            Fail("Expected an assignment value.", expression[assignment]);
        }

        if (target.Count == 1 && target[0].Kind == ProceduralJsTokenKind.Identifier)
        {
            ProceduralJsVariable variable = Lookup(target[0]);
            if (variable.IsConst)
            {
                Fail("Cannot assign to const variable '" + target[0].Text + "'.", target[0]);
            }
            // `s = readline();` refills the string's own buffer and repoints the variable at it; a
            // failed read leaves it empty.
            if (IsReadline(value))
            {
                if (variable.Type != ProceduralJsType.String)
                {
                    Fail("readline() can only be assigned to a string variable.", value[0]);
                }
                string cName = VariableName(target[0].Text);
                RequireHelper("rb_console_read_line");
                WriteLine("if (!rb_console_read_line(" + cName + "_buffer, sizeof " + cName + "_buffer)) " +
                    cName + "_buffer[0] = '\\0';");
                WriteLine(cName + " = " + cName + "_buffer;");
                return true;
            }

            ProceduralJsType valueType = InferType(value);
            // Types must match, except that a boolean may go into a number variable, since C
            // converts the int to a double.
            if (variable.Type != valueType)
            {
                if (variable.Type != ProceduralJsType.Number || valueType != ProceduralJsType.Boolean)
                {
                    Fail("Assignment value type does not match the declared variable type.", value[0]);
                }
            }
            string @operator = expression[assignment].Text;
            if (@operator != "=" && variable.Type is not (ProceduralJsType.Number or ProceduralJsType.Boolean))
            {
                Fail("Compound assignment is supported only for numeric and boolean variables.", expression[assignment]);
            }
            // A non-literal string value is copied into the variable's buffer: `s = t;` emits an
            // snprintf of js_t into js_s_buffer followed by `js_s = js_s_buffer;`. A literal is
            // assigned as a pointer by WriteAssignment.
            if (IsStringCopy(variable.Type, value))
            {
                string cName = VariableName(target[0].Text);
                WriteStringCopy(cName + "_buffer", RenderExpression(value));
                WriteLine(cName + " = " + cName + "_buffer;");
                return true;
            }
            WriteAssignment(VariableName(target[0].Text), @operator, RenderExpression(value));
            return true;
        }

        // Array element target `name[index]`: at least four tokens, with the matching ']' as the
        // last one.
        if (target.Count >= 4 && target[0].Kind == ProceduralJsTokenKind.Identifier && target[1].Text == "[")
        {
            ProceduralJsVariable variable = Lookup(target[0]);
            if (variable.IsConst)
            {
                Fail("Cannot assign to const array '" + target[0].Text + "'.", target[0]);
            }
            ProceduralJsType elementType = ElementType(variable.Type, target[0]);
            int close = FindMatching(target, 1, "[", "]");
            if (close != target.Count - 1)
            {
                Fail("Invalid array assignment target.", target[0]);
            }
            ProceduralJsType valueType = InferType(value);
            if (elementType != valueType)
            {
                if (elementType != ProceduralJsType.Number || valueType != ProceduralJsType.Boolean)
                {
                    Fail("Array assignment value type does not match its element type.", value[0]);
                }
            }
            // The index expression is cast to int because C subscripts need an integer.
            string element = VariableName(target[0].Text) + "[(int)(" + RenderExpression(target.Skip(2).Take(close - 2).ToArray()) + ")]";
            // String elements are char arrays, so plain assignment always copies with snprintf,
            // even for literals.
            if (elementType == ProceduralJsType.String && expression[assignment].Text == "=")
            {
                WriteStringCopy(element, RenderExpression(value));
                return true;
            }
            WriteAssignment(element, expression[assignment].Text, RenderExpression(value));
            return true;
        }

        // Any other target shape is left to the caller, which emits it as a plain expression.
        return false;
    }

    /// <summary>Finds a top-level assignment or compound-assignment operator.</summary>
    private int FindTopLevelAssignment(IReadOnlyList<ProceduralJsToken> tokens)
    {
        // Counts only parentheses and brackets; `==` and other comparisons are separate tokens, so
        // they never match. For `a[i] = b` the result is 4.
        int paren = 0;
        int bracket = 0;
        for (int index = 0; index < tokens.Count; index++)
        {
            string text = tokens[index].Text;
            if (paren == 0 && bracket == 0 && text is "=" or "+=" or "-=" or "*=" or "/=" or "%=")
            {
                return index;
            }
            if (text == "(")
            {
                paren++;
            }
            else if (text == ")")
            {
                paren--;
            }
            else if (text == "[")
            {
                bracket++;
            }
            else if (text == "]")
            {
                bracket--;
            }
        }
        return -1;
    }

    /// <summary>Renders validated procedural JavaScript expression tokens as C.</summary>
    private string RenderExpression(IReadOnlyList<ProceduralJsToken> tokens)
    {
        if (tokens.Count == 0)
        {
            Fail("Expected an expression.", Current);
        }
        // Unsupported keywords are rejected anywhere in the expression before any output is
        // produced.
        foreach (ProceduralJsToken token in tokens)
        {
            if (token.Text is "class" or "new" or "this" or "super")
            {
                Fail("'" + token.Text + "' is not supported by this procedural JavaScript frontend.", token);
            }
            if (token.Text == "prototype")
            {
                Fail("Prototype access is not supported by this procedural JavaScript frontend.", token);
            }
            if (token.Text == "=>")
            {
                Fail("Arrow functions and closures capturing mutable outer state are not supported.", token);
            }
            if (token.Text == "function")
            {
                Fail("Function expressions and closures capturing mutable outer state are not supported.", token);
            }
        }
        StringBuilder result = new();
        // term is the output offset where the current left operand began, used to wrap that
        // operand when % or a string comparison follows; terms saves the outer offset at each '('
        // or '[' and restores it at the close.
        Stack<int> terms = new();
        int term = 0;
        for (int index = 0; index < tokens.Count; index++)
        {
            ProceduralJsToken token = tokens[index];
            string text = token.Text;
            if (token.Kind == ProceduralJsTokenKind.String)
            {
                result.Append(ToCString(token));
            }
            else if (token.Kind == ProceduralJsTokenKind.Identifier)
            {
                if (text == "true" || text == "false")
                {
                    // Booleans render as the C ints 1 and 0.
                    result.Append(text == "true" ? "1" : "0");
                }
                else if (text == "readline")
                {
                    Fail("readline() is supported only as a string declaration or assignment initializer.", token);
                }
                else if (index + 1 < tokens.Count && tokens[index + 1].Text == "[")
                {
                    // Indexing: the name must be an array; the bracket contents render recursively
                    // inside an int cast, and the loop skips to the ']'.
                    ProceduralJsType arrayType = Lookup(token).Type;
                    ElementType(arrayType, token);
                    int close = FindMatching(tokens, index + 1, "[", "]");
                    if (close == index + 2)
                    {
                        Fail("Array indexes require an expression.", tokens[index + 1]);
                    }
                    result.Append(VariableName(text)).Append("[(int)(")
                        .Append(RenderExpression(tokens.Skip(index + 2).Take(close - index - 2).ToArray())).Append(")]");
                    index = close;
                }
                else if (index + 1 < tokens.Count && tokens[index + 1].Text == "(")
                {
                    if (text is "console" or "print")
                    {
                        Fail("Console output calls are statement-only.", token);
                    }
                    // A call to a known function; its parentheses and arguments are emitted by the
                    // following iterations.
                    if (!_functions.Any(function => function.Name == text))
                    {
                        Fail("Unknown function '" + text + "'.", token);
                    }
                    result.Append(FunctionName(text));
                }
                else
                {
                    if (text == "prototype")
                    {
                        Fail("Prototype access is not supported by this procedural JavaScript frontend.", token);
                    }
                    // Plain variable: Lookup fails on unknown names and on bare function names.
                    Lookup(token);
                    result.Append(VariableName(text));
                }
            }
            else if (token.Kind == ProceduralJsTokenKind.Number)
            {
                if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    Fail("Invalid numeric literal '" + text + "'.", token);
                }
                // Integer literals get `.0` so C treats them as doubles: `7` becomes `7.0`, while
                // `1.5` and `1e3` stay as written.
                result.Append(text.All(char.IsDigit) ? text + ".0" : text);
            }
            else if (text is "==" or "!=" or "===" or "!==" or "<" or ">" or "<=" or ">=" && index + 1 < tokens.Count &&
                UnaryOperandEnd(tokens, index + 1) is int rightEnd &&
                tokens.Skip(index + 1).Take(rightEnd - index).ToArray() is ProceduralJsToken[] right && InferType(right) == ProceduralJsType.String)
            {
                RequireHelper("strcmp");
                result.Insert(term, "strcmp(").Append(", ")
                    .Append(RenderExpression(right)).Append(") ")
                    .Append(text[..Math.Min(text.Length, 2)]).Append(" 0");
                index = rightEnd;
            }
            else if (text is "===" or "!==")
            {
                // Strict equality on non-string operands becomes plain C equality.
                result.Append(text == "===" ? "==" : "!=");
            }
            else if (text == "%")
            {
                // % becomes fmod over the left operand since term and the right unary operand. For
                // `a + b % c` term points after `+`, giving `js_a+fmod(js_b, js_c)`; for `b * c %
                // d` term stays at 0, giving `fmod(js_b*js_c, js_d)`.
                int operandEnd = UnaryOperandEnd(tokens, index + 1);
                RequireHelper("fmod");
                result.Insert(term, "fmod(").Append(", ")
                    .Append(RenderExpression(tokens.Skip(index + 1).Take(operandEnd - index).ToArray())).Append(')');
                index = operandEnd;
            }
            else if (text is "+" or "-" or "*" or "/" or "<" or ">" or "!" or "(" or ")" or "," or "==" or "!=" or
                "=" or "<=" or ">=" or "&&" or "||" or "+=" or "-=" or "*=" or "/=" or "%=" or "[" or "]" or "++" or "--")
            {
                // Other operators and punctuation pass through unchanged, with no spaces added.
                result.Append(text);
            }
            else
            {
                Fail("Unsupported expression token '" + text + "'.", token);
            }

            if (text is "(" or "[")
            {
                terms.Push(term);
                term = result.Length;
            }
            else if (text is ")" or "]")
            {
                terms.TryPop(out term);
            }
            else if (token.Kind == ProceduralJsTokenKind.Symbol && text is not ("*" or "/" or "%" or "!" or "++" or "--") &&
                !(text is "+" or "-" && (index == 0 || tokens[index - 1].Kind == ProceduralJsTokenKind.Symbol &&
                    tokens[index - 1].Text is not (")" or "]" or "++" or "--"))))
            {
                term = result.Length;
            }
        }
        return result.ToString();
    }

    /// <summary>Returns the index of the last token of the unary operand that starts at the given index.</summary>
    private int UnaryOperandEnd(IReadOnlyList<ProceduralJsToken> tokens, int start)
    {
        // Skips prefix operators, then takes a parenthesized group, a call or index on a name, or
        // a single token. For `-f(x)` starting at '-' it returns the index of the ')'.
        int index = start;
        while (index < tokens.Count && tokens[index].Text is "-" or "+" or "!" or "++" or "--")
        {
            index++;
        }
        if (index < tokens.Count && tokens[index].Text == "(")
        {
            return FindMatching(tokens, index, "(", ")");
        }
        if (index + 1 < tokens.Count && tokens[index + 1].Text is "(" or "[")
        {
            return FindMatching(tokens, index + 1, tokens[index + 1].Text, tokens[index + 1].Text == "(" ? ")" : "]");
        }
        // Clamped so a trailing operator cannot yield an index past the last token.
        return Math.Min(index, tokens.Count - 1);
    }

    /// <summary>Writes an assignment; %= becomes fmod, since C's % takes no double operand.</summary>
    private void WriteAssignment(string target, string @operator, string value)
    {
        if (@operator == "%=")
        {
            RequireHelper("fmod");
            WriteLine(target + " = fmod(" + target + ", " + value + ");");
        }
        else
        {
            // Other operators are emitted as written, e.g. `js_i += 1.0;`.
            WriteLine(target + " " + @operator + " " + value + ";");
        }
    }

    /// <summary>Tells whether a string value must be copied into its target's own storage: any value but a literal.</summary>
    private static bool IsStringCopy(ProceduralJsType type, IReadOnlyList<ProceduralJsToken> value) =>
        type == ProceduralJsType.String && value[0].Kind != ProceduralJsTokenKind.String;

    /// <summary>Copies a string's text into a character buffer, cut to the buffer's size, so it outlives its source.</summary>
    private void WriteStringCopy(string buffer, string value)
    {
        RequireHelper("snprintf");
        // buffer must name an array, not a pointer, so sizeof yields its full capacity; snprintf
        // writes at most capacity - 1 characters plus the terminating NUL, so a 2000-character
        // value keeps its first 1023.
        WriteLine("snprintf(" + buffer + ", sizeof " + buffer + ", \"%s\", " + value + ");");
    }

    /// <summary>Infers the JavaScript type of a validated expression.</summary>
    private ProceduralJsType InferType(IReadOnlyList<ProceduralJsToken> tokens)
    {
        if (tokens.Count == 0)
        {
            Fail("Expected an expression.", Current);
        }
        // Single tokens: literals give their own type and names take their declared type.
        if (tokens.Count == 1)
        {
            ProceduralJsToken token = tokens[0];
            if (token.Kind == ProceduralJsTokenKind.String)
            {
                return ProceduralJsType.String;
            }
            if (token.Kind == ProceduralJsTokenKind.Number)
            {
                return ProceduralJsType.Number;
            }
            if (token.Text is "true" or "false")
            {
                return ProceduralJsType.Boolean;
            }
            if (token.Kind == ProceduralJsTokenKind.Identifier)
            {
                return Lookup(token).Type;
            }
        }
        if (IsReadline(tokens))
        {
            return ProceduralJsType.String;
        }
        // A whole expression of the form name[...] has the array's element type.
        if (tokens.Count >= 4 && tokens[0].Kind == ProceduralJsTokenKind.Identifier &&
            tokens[1].Text == "[" && FindMatching(tokens, 1, "[", "]") == tokens.Count - 1)
        {
            return ElementType(Lookup(tokens[0]).Type, tokens[0]);
        }
        // Any other expression containing a string literal is rejected, so `s == "a"` fails here
        // even though an if or while condition, which is only rendered, accepts it.
        if (tokens.Any(token => token.Kind == ProceduralJsTokenKind.String))
        {
            Fail("String expressions support only a string literal, string variable, or readline() value; string coercion and concatenation are unsupported.",
                tokens.First(token => token.Kind == ProceduralJsTokenKind.String));
        }
        // Any comparison or logical operator anywhere makes the whole expression boolean;
        // otherwise it is numeric, which covers function calls because they return double.
        if (tokens.Any(token => token.Text is "==" or "!=" or "<" or ">" or "<=" or ">=" or "&&" or "||" or "!" or "===" or "!=="))
        {
            return ProceduralJsType.Boolean;
        }
        return ProceduralJsType.Number;
    }

    /// <summary>Recognizes the explicit readline initializer without executing it.</summary>
    private bool IsReadline(IReadOnlyList<ProceduralJsToken>? tokens) =>
        tokens is { Count: 3 } && tokens[0].Text == "readline" && tokens[1].Text == "(" && tokens[2].Text == ")";

    /// <summary>Adds a variable to the current lexical scope.</summary>
    private void Declare(string name, ProceduralJsVariable variable, ProceduralJsToken token)
    {
        // Only the innermost scope is checked, so redeclaring in a nested block shadows, while
        // redeclaring in the same block fails.
        if (!_scopes[^1].TryAdd(name, variable))
        {
            Fail("Duplicate declaration of '" + name + "' in the same scope.", token);
        }
    }

    /// <summary>Looks up a variable with JavaScript lexical-scope precedence.</summary>
    private ProceduralJsVariable Lookup(ProceduralJsToken token)
    {
        // Innermost scope first, so a shadowing declaration wins.
        for (int index = _scopes.Count - 1; index >= 0; index--)
        {
            if (_scopes[index].TryGetValue(token.Text, out ProceduralJsVariable variable))
            {
                return variable;
            }
        }
        if (_functions.Any(function => function.Name == token.Text))
        {
            Fail("Function '" + token.Text + "' must be called rather than used as a value.", token);
        }
        // Fail always throws; the return below only satisfies the C# compiler.
        Fail("Unknown variable '" + token.Text + "'.", token);
        return new ProceduralJsVariable(ProceduralJsType.Number, false);
    }

    /// <summary>Returns the element type of a supported JavaScript array type.</summary>
    private ProceduralJsType ElementType(ProceduralJsType type, ProceduralJsToken token) => type switch
    {
        ProceduralJsType.NumberArray => ProceduralJsType.Number,
        ProceduralJsType.StringArray => ProceduralJsType.String,
        ProceduralJsType.BooleanArray => ProceduralJsType.Boolean,
        _ => FailType("Indexing requires an initialized array.", token)
    };

    /// <summary>Reports an error from an expression that needs a type result.</summary>
    private ProceduralJsType FailType(string message, ProceduralJsToken token)
    {
        // Lets a switch-expression arm report an error while still producing a ProceduralJsType
        // value.
        Fail(message, token);
        return ProceduralJsType.Number;
    }

    /// <summary>Maps a scalar JavaScript type to its C representation.</summary>
    private static string CType(ProceduralJsType type) => type switch
    {
        ProceduralJsType.Number => "double",
        ProceduralJsType.String => "const char *",
        ProceduralJsType.Boolean => "int",
        _ => throw new InvalidOperationException("Array element type expected.")
    };

    /// <summary>Returns a deterministic valid C name for a variable identifier.</summary>
    private static string VariableName(string name) => "js_" + Sanitize(name);

    /// <summary>Returns a deterministic valid C name for a function identifier.</summary>
    private static string FunctionName(string name) => "js_fn_" + Sanitize(name);

    /// <summary>Escapes a JavaScript identifier fragment for C identifiers.</summary>
    private static string Sanitize(string name)
    {
        // Any character other than a letter, digit or '_' becomes '_', so `$x` maps to js__x.
        StringBuilder result = new();
        foreach (char character in name)
        {
            result.Append(char.IsLetterOrDigit(character) || character == '_' ? character : '_');
        }
        return result.ToString();
    }

    /// <summary>Renders typed C parameters for a validated JavaScript function.</summary>
    private static string ParameterList(IReadOnlyList<string> parameters)
    {
        // `(void)` declares no parameters in C; otherwise every parameter is a double, e.g.
        // `double js_a, double js_b`.
        return parameters.Count == 0
            ? "void"
            : string.Join(", ", parameters.Select(name => "double " + VariableName(name)));
    }
    /// <summary>Converts a single- or double-quoted JavaScript literal to C.</summary>
    private static string ToCString(ProceduralJsToken token)
    {
        // Drop the surrounding quotes; in a single-quoted literal an escaped single quote becomes
        // a plain one first, since the C literal is double-quoted.
        string body = token.Text[1..^1];
        if (token.Text[0] == '\'')
        {
            body = body.Replace("\\'", "'", StringComparison.Ordinal);
        }
        StringBuilder result = new("\"");
        for (int index = 0; index < body.Length; index++)
        {
            char character = body[index];
            // Plain characters copy through, a bare double quote gets escaped, and a lone trailing
            // backslash is kept as is; so `'a"b'` becomes `"a\"b"`.
            if (character != '\\' || index + 1 >= body.Length)
            {
                result.Append(character == '"' ? "\\\"" : character.ToString());
                continue;
            }

            char escape = body[++index];
            // JavaScript escapes map to the same C escapes; an escaped slash becomes a plain slash
            // and any other escape is passed on unchanged.
            string replacement = escape switch
            {
                'n' => "\\n",
                'r' => "\\r",
                't' => "\\t",
                'b' => "\\b",
                'f' => "\\f",
                'v' => "\\v",
                '0' => "\\0",
                '\\' => "\\\\",
                '"' => "\\\"",
                '/' => "/",
                _ => "\\" + escape
            };
            result.Append(replacement);
        }
        return result.Append('"').ToString();
    }

    /// <summary>Splits tokens on a delimiter that is outside nested groups.</summary>
    private static IReadOnlyList<IReadOnlyList<ProceduralJsToken>> SplitTopLevel(IReadOnlyList<ProceduralJsToken> tokens, string delimiter)
    {
        // Always returns at least one piece, and empty input gives one empty piece. For `a, f(b,
        // c)` the comma inside the call is nested, so the pieces are `a` and `f(b, c)`.
        List<IReadOnlyList<ProceduralJsToken>> result = new();
        int start = 0;
        int paren = 0;
        int bracket = 0;
        int brace = 0;
        for (int index = 0; index < tokens.Count; index++)
        {
            string text = tokens[index].Text;
            if (text == delimiter && paren == 0 && bracket == 0 && brace == 0)
            {
                result.Add(tokens.Skip(start).Take(index - start).ToArray());
                start = index + 1;
            }
            else if (text == "(")
            {
                paren++;
            }
            else if (text == ")")
            {
                paren--;
            }
            else if (text == "[")
            {
                bracket++;
            }
            else if (text == "]")
            {
                bracket--;
            }
            else if (text == "{")
            {
                brace++;
            }
            else if (text == "}")
            {
                brace--;
            }
        }
        result.Add(tokens.Skip(start).ToArray());
        return result;
    }

    /// <summary>Reads to a top-level semicolon or an enclosing closing brace.</summary>
    private IReadOnlyList<ProceduralJsToken> ReadUntilStatementEnd()
    {
        List<ProceduralJsToken> result = new();
        int paren = 0; int bracket = 0;
        // Stops before a top-level ';' or '}' without consuming it, or at the stop bound, so the
        // last statement of a body may omit its semicolon. Braces are not counted, so any '}'
        // outside parentheses and brackets ends the statement.
        while (!AtEnd)
        {
            if (paren == 0 && bracket == 0 && (Is(";") || Is("}")))
            {
                break;
            }
            ProceduralJsToken token = Take();
            result.Add(token);
            if (token.Text == "(")
            {
                paren++;
            }
            else if (token.Text == ")")
            {
                paren--;
            }
            else if (token.Text == "[")
            {
                bracket++;
            }
            else if (token.Text == "]")
            {
                bracket--;
            }
        }
        // An empty result means the statement starts with ';' or '}', such as a stray closing
        // brace.
        if (result.Count == 0)
        {
            Fail("Expected a statement.", Current);
        }
        return result;
    }

    /// <summary>Reads tokens until a top-level terminator.</summary>
    private List<ProceduralJsToken> ReadUntilTopLevel(string terminator)
    {
        List<ProceduralJsToken> result = new();
        int paren = 0; int bracket = 0; int brace = 0;
        // Unlike ReadUntilStatementEnd, braces are counted too; the terminator is left in place
        // for the caller's Expect.
        while (!AtEnd)
        {
            if (paren == 0 && bracket == 0 && brace == 0 && Is(terminator))
            {
                break;
            }
            ProceduralJsToken token = Take();
            result.Add(token);
            if (token.Text == "(")
            {
                paren++;
            }
            else if (token.Text == ")")
            {
                paren--;
            }
            else if (token.Text == "[")
            {
                bracket++;
            }
            else if (token.Text == "]")
            {
                bracket--;
            }
            else if (token.Text == "{")
            {
                brace++;
            }
            else if (token.Text == "}")
            {
                brace--;
            }
        }
        // Reaching the stop bound before the terminator is an error, as in `if (x` with no ')'.
        if (AtEnd)
        {
            Fail("Expected '" + terminator + "'.", Current);
        }
        return result;
    }

    /// <summary>Finds a matching close token for a grouped expression.</summary>
    private int FindMatching(IReadOnlyList<ProceduralJsToken> tokens, int openIndex, string open, string close)
    {
        // openIndex must point at the opening token; depth counts nested pairs, so for `a [ b [ 0
        // ] ]` with openIndex 1 the result is 6.
        int depth = 0;
        for (int index = openIndex; index < tokens.Count; index++)
        {
            if (tokens[index].Text == open)
            {
                depth++;
            }
            else if (tokens[index].Text == close && --depth == 0)
            {
                return index;
            }
        }
        Fail("Expected matching '" + close + "'.", tokens[openIndex]);
        return -1;
    }

    /// <summary>
    /// Records a needed helper or header; the set collapses duplicates.
    /// </summary>
    private void RequireHelper(string name) => _helpers.Add(name);

    /// <summary>Starts a lexical scope.</summary>
    private void PushScope() => _scopes.Add(new Dictionary<string, ProceduralJsVariable>(StringComparer.Ordinal));

    /// <summary>Ends the innermost lexical scope.</summary>
    private void PopScope() => _scopes.RemoveAt(_scopes.Count - 1);

    /// <summary>
    /// Consumes a ';' when present, so statements may omit it.
    /// </summary>
    private void OptionalSemicolon()
    {
        if (Is(";"))
        {
            Advance();
        }
    }

    private void WriteLine(string line) => _output.Append(' ', _indent * 4).AppendLine(line);

    /// <summary>
    /// Keywords such as let are lexed as identifiers too, so this checks only the token kind.
    /// </summary>
    private ProceduralJsToken ExpectIdentifier(string message)
    {
        if (Current.Kind != ProceduralJsTokenKind.Identifier)
        {
            Fail(message, Current);
        }
        return Take();
    }

    private ProceduralJsToken Expect(string text)
    {
        if (!Is(text))
        {
            Fail("Expected '" + text + "'.", Current);
        }
        return Take();
    }

    private bool Is(string text) => Current.Text == text;
    /// <summary>
    /// _end is exclusive; the End check also stops a scan that reaches the sentinel.
    /// </summary>
    private bool AtEnd => _position >= _end || Current.Kind == ProceduralJsTokenKind.End;

    /// <summary>
    /// Clamped to the last token, so lookahead past the end yields the End sentinel.
    /// </summary>
    private ProceduralJsToken Current => _tokens[Math.Min(_position, _tokens.Count - 1)];

    private ProceduralJsToken Take()
    {
        ProceduralJsToken result = Current;
        Advance();
        return result;
    }

    /// <summary>
    /// Never moves past the sentinel, so Take at the end keeps returning it.
    /// </summary>
    private void Advance()
    {
        if (_position < _tokens.Count - 1)
        {
            _position++;
        }
    }

    /// <summary>
    /// Always throws with the token's line and column, so code after a Fail call never runs.
    /// </summary>
    private void Fail(string message, ProceduralJsToken token) =>
        throw new LanguageCore.LanguageSyntaxException(new LanguageCore.LanguageDiagnostic(message, token.Line, token.Column, "Error"));

    /// <summary>Tokenizes the subset, skipping whitespace and comments.</summary>
    private static IReadOnlyList<ProceduralJsToken> Lex(string source)
    {
        List<ProceduralJsToken> tokens = new();
        // line and column are 1-based and give the position of the next character.
        int index = 0, line = 1, column = 1;
        while (index < source.Length)
        {
            char character = source[index];
            if (char.IsWhiteSpace(character))
            {
                // Each newline starts a new line; any other whitespace, including a carriage
                // return, counts as one column.
                if (character == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
                index++;
                continue;
            }
            // Line comment: skip to the newline, which the whitespace branch then counts.
            if (character == '/' && index + 1 < source.Length && source[index + 1] == '/')
            {
                while (index < source.Length && source[index] != '\n')
                {
                    index++;
                    column++;
                }
                continue;
            }
            // Block comment: newlines inside are counted, and an unterminated one is reported at
            // its opening.
            if (character == '/' && index + 1 < source.Length && source[index + 1] == '*')
            {
                int commentLine = line;
                int commentColumn = column;
                index += 2;
                column += 2;
                bool closed = false;
                while (index < source.Length)
                {
                    if (source[index] == '*' && index + 1 < source.Length && source[index + 1] == '/')
                    {
                        index += 2;
                        column += 2;
                        closed = true;
                        break;
                    }
                    if (source[index++] == '\n')
                    {
                        line++;
                        column = 1;
                    }
                    else
                    {
                        column++;
                    }
                }
                if (!closed)
                {
                    throw new LanguageCore.LanguageSyntaxException(new LanguageCore.LanguageDiagnostic(
                        "Unterminated comment.", commentLine, commentColumn, "Error"));
                }
                continue;
            }
            int tokenStart = index, tokenLine = line, tokenColumn = column;
            // Names start with a letter, '$' or '_'; keywords such as if and function come out as
            // identifiers too and are recognized later by text.
            if (char.IsLetter(character) || character == '$' || character == '_')
            {
                index++; column++;
                while (index < source.Length && (char.IsLetterOrDigit(source[index]) || source[index] is '$' or '_'))
                {
                    index++; column++;
                }
                tokens.Add(new ProceduralJsToken(source[tokenStart..index], ProceduralJsTokenKind.Identifier, tokenLine, tokenColumn));
                continue;
            }
            // Numbers: digits, an optional fraction and an optional exponent that must have
            // digits; a '.' followed by a digit also starts one, so `.5` is one token.
            if (char.IsDigit(character) || (character == '.' && index + 1 < source.Length && char.IsDigit(source[index + 1])))
            {
                index++;
                while (index < source.Length && char.IsDigit(source[index])) index++;
                if (index < source.Length && source[index] == '.')
                {
                    index++;
                    while (index < source.Length && char.IsDigit(source[index])) index++;
                }
                if (index < source.Length && (source[index] is 'E' or 'e'))
                {
                    index++;
                    if (index < source.Length && (source[index] is '+' or '-')) index++;
                    int digits = index;
                    while (index < source.Length && char.IsDigit(source[index])) index++;
                    if (digits == index) throw new LanguageCore.LanguageSyntaxException(new LanguageCore.LanguageDiagnostic("Malformed numeric exponent.",
                        tokenLine, tokenColumn, "Error"));
                }
                // A number never spans lines, so the column advances by its length once.
                column += index - tokenStart;
                tokens.Add(new ProceduralJsToken(source[tokenStart..index], ProceduralJsTokenKind.Number, tokenLine, tokenColumn));
                continue;
            }
            // Strings: a backslash skips the next character, so an escaped quote does not end the
            // literal; the token text keeps both quotes, which ToCString strips.
            if (character == '"' || character == '\'')
            {
                char quote = character;
                index++; column++;
                bool closed = false;
                while (index < source.Length)
                {
                    char current = source[index++]; column++;
                    if (current == '\\' && index < source.Length) { index++; column++; }
                    else if (current == quote) { closed = true; break; }
                    else if (current == '\n') { line++; column = 1; }
                }
                if (!closed)
                {
                    throw new LanguageCore.LanguageSyntaxException(new LanguageCore.LanguageDiagnostic("Unterminated string.", tokenLine, tokenColumn, "Error"));
                }
                tokens.Add(new ProceduralJsToken(source[tokenStart..index], ProceduralJsTokenKind.String, tokenLine, tokenColumn));
                continue;
            }
            string symbol = character.ToString();
            // Longest match: three-character === and !== first, then the two-character operators,
            // else a single character. For `a<=b` the '<' and '=' become one `<=` token.
            if (index + 2 < source.Length)
            {
                string candidateExtended = source.Substring(index, 3);
                if (candidateExtended is "===" or "!==")
                {
                    symbol = candidateExtended;
                }
            }
            if (symbol.Length == 1 && index + 1 < source.Length)
            {
                string candidate = source.Substring(index, 2);
                if (candidate is "=>" or "==" or "!=" or "<=" or ">=" or "&&" or "||" or "+=" or "++" or "-=" or "--" or "*=" or "/=" or "%=")
                {
                    symbol = candidate;
                }
            }
            tokens.Add(new ProceduralJsToken(symbol, ProceduralJsTokenKind.Symbol, tokenLine, tokenColumn));
            index += symbol.Length; column += symbol.Length;
        }
        // The End sentinel closes the list; AtEnd, Current and Advance rely on it.
        tokens.Add(new ProceduralJsToken("<end>", ProceduralJsTokenKind.End, line, column));
        return tokens;
    }
}
