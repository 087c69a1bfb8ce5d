/*
 * Decides whether a piece of text is something other than ordinary prose. When it is, the method
 * returns true with a short reason code. TryClassify trims the input and runs its checks in a
 * fixed order: empty, single grapheme, no letters or digits, digits without letters, URL, email,
 * path, JSON, a fixed phrase list, shell command, source code, lone identifier. The first check
 * that matches wins. If none match, it returns false and the reason stays empty.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClipboardFocus;

internal static class TextClassifier
{
    private static readonly Regex UrlOnly = new(
        "^(?:https?://|ftp://|www\\.)\\S+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex EmailOnly = new(
        "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches a single line that starts with a drive root such as C:\ or with a UNC prefix \\.
    /// </summary>
    private static readonly Regex WindowsPathOnly = new(
        @"^(?:[A-Za-z]:\\|\\\\)[^\r\n]+$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches any single line that begins with a slash, whatever follows it.
    /// </summary>
    private static readonly Regex UnixPathOnly = new(
        @"^/(?:[^\r\n/]+/)*[^\r\n]*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Starts with a letter, underscore or $ and may then hold digits and the separators . : / \ -.
    /// </summary>
    private static readonly Regex IdentifierShape = new(
        @"^[A-Za-z_$][A-Za-z0-9_$.:/\\-]*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex ProtectedTechnicalPhraseOnly = new(
        "^(?:Translation\\s+Memory|CalleBex\\s+API|JaldaNix\\s+Server)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex PowerShellCmdlet = new(
        @"^(?:Get|Set|New|Remove|Start|Stop|Test|Invoke|Import|Export|Enable|Disable|Restart|Copy|Move|Rename|Add|Clear|Write|Read|Select|Where|ForEach|Measure|Format|Out|ConvertTo|ConvertFrom)-[A-Za-z][A-Za-z0-9-]*(?:\s|$)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// An optional prompt ("$ ", "PS C:\&gt;" or "&gt;") and an optional sudo, followed by a known
    /// command name as a whole word.
    /// </summary>
    private static readonly Regex ShellCommand = new(
        @"^(?:\$\s+|PS(?:\s+[^>]+)?>\s*|>\s*)?(?:sudo\s+)?(?:apt(?:-get)?|dnf|yum|pacman|docker(?:\s+compose)?|podman|kubectl|helm|git|curl|wget|python3?|pip3?|npm|npx|pnpm|yarn|dotnet|powershell|pwsh|bash|sh|cmd(?:\.exe)?|cd|ls|dir|grep|rg|sed|awk|cat|type|echo|printf|head|tail|find|tar|zip|unzip|7z|rm|del|cp|copy|mv|move|mkdir|rmdir|chmod|chown|systemctl|service|ssh|scp|rsync|ping|ipconfig|ifconfig|netsh|openssl|certbot|nginx)\b",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a leading ./ or ../ path, or a first word that ends in a script extension such as
    /// .ps1 or .py.
    /// </summary>
    private static readonly Regex ScriptInvocation = new(
        @"^(?:(?:\.\.?[\\/])[^\s]+|[^\s]+\.(?:ps1|sh|cmd|bat|py))(?:\s|$)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Three whole-line shapes: an assignment or comparison, a dotted method call, or an HTML/XML
    /// tag.
    /// </summary>
    private static readonly Regex CodeLikeSingleLine = new(
        @"^(?:(?:\$?(?:env:)?[A-Za-z_][A-Za-z0-9_:.]*|[A-Za-z_$][A-Za-z0-9_$.]*)\s*(?:=|\+=|-=|\*=|/=|==|!=|<=|>=)\s*.+;?|[A-Za-z_$][A-Za-z0-9_$]*(?:\.[A-Za-z_$][A-Za-z0-9_$]*)+\s*\([^\r\n]*\)\s*;?|</?[A-Za-z][^>]*>)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored only at the start, so the rest of a multi-line snippet can be anything.
    /// </summary>
    private static readonly Regex CodeLead = new(
        @"^(?:using\s+[A-Za-z0-9_.]+\s*;|import\s+|from\s+\S+\s+import\s+|def\s+\w+\s*\(|class\s+\w+|public\s+(?:class|static|void|async)|(?:private|protected|internal)\s+(?:static|class|void|readonly|async)\b|(?:const|let|var)\s+[\w$]+\s*(?:=|;|:)|function\s+\w+\s*\(|SELECT\s+(?:\*|.+?\s+FROM\s+)|INSERT\s+INTO\s+|UPDATE\s+\S+\s+SET\s+|CREATE\s+(?:TABLE|INDEX|VIEW)\s+)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool TryClassify(string? text, out string reason)
    {
        // The reason is set first so the out value is defined on every return path.
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            reason = "empty";
            return true;
        }

        var value = text.Trim();
        // Text that is one grapheme in total, such as a letter with combining marks or a single
        // emoji sequence, counts as one element here.
        if (StringInfo.GetNextTextElementLength(value.AsSpan()) == value.Length)
        {
            reason = "single_grapheme";
            return true;
        }

        if (!value.Any(char.IsLetterOrDigit))
        {
            reason = "punctuation_only";
            return true;
        }

        // Text such as "12.5 %" has digits and no letters, so it lands here.
        if (!value.Any(char.IsLetter) && value.Any(char.IsDigit))
        {
            reason = "numbers_only";
            return true;
        }

        if (UrlOnly.IsMatch(value))
        {
            reason = "url_only";
            return true;
        }

        if (EmailOnly.IsMatch(value))
        {
            reason = "email_only";
            return true;
        }

        if (WindowsPathOnly.IsMatch(value) || UnixPathOnly.IsMatch(value))
        {
            reason = "path_only";
            return true;
        }

        if (LooksLikeJsonDocument(value))
        {
            reason = "json_document";
            return true;
        }

        if (ProtectedTechnicalPhraseOnly.IsMatch(value))
        {
            reason = "protected_technical_phrase";
            return true;
        }

        if (LooksLikeShellCommand(value))
        {
            reason = "shell_command";
            return true;
        }

        if (LooksLikeSourceCode(value))
        {
            reason = "source_code";
            return true;
        }

        if (LooksLikeStandaloneServiceName(value))
        {
            reason = "standalone_identifier";
            return true;
        }

        return false;
    }

    private static bool LooksLikeJsonDocument(string value)
    {
        // A cheap bracket check runs before parsing: "[1,2]" parses and returns true, while "{not
        // json}" fails to parse and returns false.
        if (!value.StartsWith('{') || !value.EndsWith('}'))
        {
            if (!value.StartsWith('[') || !value.EndsWith(']'))
            {
                return false;
            }
        }

        try
        {
            using var _ = JsonDocument.Parse(value);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool LooksLikeShellCommand(string value)
    {
        // Only the first line is checked, so a command followed by output lines still counts.
        var separator = value.IndexOfAny(['\r', '\n']);
        var line = (separator < 0 ? value : value[..separator]).Trim();
        var explicitCommand = ShellCommand.Match(line);
        if (explicitCommand.Success)
        {
            // Common English words that are also command names need more evidence: "copy this
            // text" has nothing after the name that looks like a command, so it returns false.
            var commandName = explicitCommand.Value.ToLowerInvariant();
            var everydayWordCommand = commandName is
                "copy" or "find" or "move" or "type" or "tail" or "head" or
                "echo" or "ping" or "service" or "cat" or "zip";
            // The rest of the line must hold an option-like token (-, /, ~ or . after a space), a
            // shell symbol, or a file-like name; "copy a.txt b" matches on "a.txt".
            return !everydayWordCommand ||
                Regex.IsMatch(line[explicitCommand.Length..], @"(?:^|\s)[-/~.]|[\\|><*=]|[\w-]+\.[a-zA-Z0-9]{1,8}\b");
        }

        // Without a known command name, a PowerShell verb-noun cmdlet or a script invocation still
        // counts.
        return PowerShellCmdlet.IsMatch(line) || ScriptInvocation.IsMatch(line);
    }

    private static bool LooksLikeSourceCode(string value)
    {
        // Line endings are normalised so the "{\n" and "}\n" checks also work on CRLF text.
        value = value.ReplaceLineEndings("\n");
        if (CodeLead.IsMatch(value) || CodeLikeSingleLine.IsMatch(value.Trim()))
        {
            return true;
        }

        // A code token alone is not enough; the text must also span lines or contain ';'. "x => y"
        // fails, while "foo();" passes.
        return (value.Contains("=>", StringComparison.Ordinal) ||
            value.Contains("::", StringComparison.Ordinal) ||
            value.Contains("();", StringComparison.Ordinal) ||
            value.Contains("{\n", StringComparison.Ordinal) ||
            value.Contains("}\n", StringComparison.Ordinal)) &&
            (value.Contains('\n') || value.Contains(';'));
    }

    private static bool LooksLikeStandaloneServiceName(string value)
    {
        // Trailing dots are removed, so a sentence-ending "api_v2." is judged as "api_v2".
        value = value.TrimEnd('.');
        if (value.Any(char.IsWhiteSpace) || !IdentifierShape.IsMatch(value))
        {
            return false;
        }

        // Any separator typical of identifiers decides it at once, e.g. "my_service" or "a/b".
        if (value.Contains('_') ||
            value.Contains('.') ||
            value.Contains("::", StringComparison.Ordinal) ||
            value.Contains('/') || value.Contains('\\') || value.Contains('$'))
        {
            return true;
        }

        var hasLetter = value.Any(char.IsLetter);
        var hasDigit = value.Any(char.IsDigit);
        // Letters mixed with digits, e.g. "v2" or "abc123".
        if (hasLetter && hasDigit)
        {
            return true;
        }

        // Mixed case after the first character, e.g. "fooBar"; "Hello" has no uppercase after its
        // first letter, so it falls through.
        if (value.Length >= 3 && value.Skip(1).Any(char.IsUpper) && value.Any(char.IsLower))
        {
            return true;
        }

        // Short all-caps tokens of 2 to 16 characters, such as "HTTP" or "OK".
        if (value.Length >= 2 && value.Length <= 16 && value.All(character =>
            !char.IsLetter(character) || char.IsUpper(character)))
        {
            return true;
        }
        return false;
    }
}
