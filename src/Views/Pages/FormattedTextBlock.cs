/*
 * Renders a small Markdown subset held in MarkdownText as WPF inlines of a TextBlock: backslash
 * escapes, http/https links in "[label](uri)" or "<uri>" form, code spans, "*"/"_" emphasis and
 * strong text, and "~~" strikethrough. Each change of MarkdownText clears and rebuilds Inlines.
 * AppendInlines scans the text left to right, collecting plain text into Runs and recursing into
 * Span and Hyperlink content. FindClosing finds the matching delimiter while skipping over code
 * spans, and TryReadLink with FindBalancedEnd parses links. Link labels are parsed with links
 * turned off, so hyperlinks never nest.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MinecraftConnectTool.Views.Pages;

public class FormattedTextBlock : TextBlock
{
    public static readonly DependencyProperty MarkdownTextProperty =
        DependencyProperty.Register(
            nameof(MarkdownText),
            typeof(string),
            typeof(FormattedTextBlock),
            new PropertyMetadata(null, OnMarkdownTextChanged));

    public string? MarkdownText
    {
        get => (string?)GetValue(MarkdownTextProperty);
        set => SetValue(MarkdownTextProperty, value);
    }

    private static void OnMarkdownTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FormattedTextBlock block)
        {
            block.UpdateInlines();
        }
    }

    private void UpdateInlines()
    {
        // The whole content is rebuilt on every change, so any inlines added to this block by
        // other means are discarded here.
        Inlines.Clear();

        var text = MarkdownText ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        AppendInlines(Inlines, text, 0, allowLinks: true);
    }

    private static void AppendInlines(InlineCollection inlines, string text, int depth, bool allowLinks)
    {
        // Beyond 16 nested levels the rest of the text is added as one literal Run without
        // parsing, which bounds the recursion on deeply nested emphasis.
        if (depth > 16)
        {
            inlines.Add(new Run(text));
            return;
        }

        var buffer = new StringBuilder();
        var index = 0;

        while (index < text.Length)
        {
            // A backslash before one of these punctuation characters emits that character
            // literally and skips both, so "\*x\*" shows "*x*". A backslash before any other
            // character falls through and stays in the text.
            if (text[index] == '\\' &&
                index + 1 < text.Length &&
                "\\`*_{}[]()#+-.!|>~".IndexOf(text[index + 1]) >= 0)
            {
                buffer.Append(text[index + 1]);
                index += 2;
                continue;
            }

            // If TryReadLink fails, for example on a non-http scheme, the '[' or '<' falls through
            // and is buffered as ordinary text.
            if (allowLinks &&
                (text[index] == '[' || text[index] == '<') &&
                TryReadLink(text, index, out var consumed, out var labelText, out var uri))
            {
                // Pending plain text is flushed before each element so the output keeps the source
                // order.
                if (buffer.Length > 0)
                {
                    inlines.Add(new Run(buffer.ToString()));
                    buffer.Clear();
                }

                var hyperlink = new Hyperlink
                {
                    NavigateUri = uri,
                    ToolTip = uri.AbsoluteUri
                };
                hyperlink.SetResourceReference(TextElement.ForegroundProperty, "PrimaryBrush");
                // Labels may hold emphasis or code, but allowLinks is false, so a link inside a
                // label stays text.
                AppendInlines(hyperlink.Inlines, labelText, depth + 1, allowLinks: false);
                // Handled stops any further navigation handling, and the link is opened through
                // the shell. Any exception from starting the process is caught and ignored.
                hyperlink.RequestNavigate += (sender, args) =>
                {
                    args.Handled = true;
                    try
                    {
                        Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                    }
                };
                inlines.Add(hyperlink);

                index = consumed;
                continue;
            }

            var character = text[index];
            if (character is '`' or '*' or '_' or '~')
            {
                // Counts the whole run of the same character, so "***" gives a length of 3.
                var delimiterLength = 1;
                while (index + delimiterLength < text.Length && text[index + delimiterLength] == character)
                {
                    delimiterLength++;
                }

                if (character != '`')
                {
                    // Emphasis runs are capped at 3 and tilde runs at 2. Backtick runs keep their
                    // full length, so "``a`b``" forms one code span containing "a`b".
                    delimiterLength = Math.Min(delimiterLength, character == '~' ? 2 : 3);
                }

                // An underscore right after a letter or digit never opens emphasis, so names like
                // snake_case_name stay literal.
                var intrawordUnderscore = character == '_' &&
                    index > 0 &&
                    char.IsLetterOrDigit(text[index - 1]);
                var delimiter = new string(character, delimiterLength);
                var closingIndex = FindClosing(text, delimiter, index + delimiterLength);

                // A single '~' never formats. FindClosing returns -1 on failure, which fails the
                // position test, as does empty content. For non-code delimiters the content may
                // not start or end with whitespace, so "* a *" stays literal.
                if (!intrawordUnderscore &&
                    (character != '~' || delimiterLength == 2) &&
                    closingIndex > index + delimiterLength &&
                    (character == '`' ||
                     (!char.IsWhiteSpace(text[index + delimiterLength]) &&
                      !char.IsWhiteSpace(text[closingIndex - 1]))))
                {
                    if (buffer.Length > 0)
                    {
                        inlines.Add(new Run(buffer.ToString()));
                        buffer.Clear();
                    }

                    var inner = text.Substring(index + delimiterLength, closingIndex - index - delimiterLength);

                    if (character == '`')
                    {
                        // Line breaks in code become spaces. One space is stripped from each end
                        // when both ends have one and the content is not all spaces, so "`` `x`
                        // ``" shows "`x`".
                        inner = inner.Replace('\r', ' ').Replace('\n', ' ');
                        if (inner.Length >= 2 && inner[0] == ' ' && inner[inner.Length - 1] == ' ' &&
                            inner.Trim().Length > 0)
                        {
                            inner = inner.Substring(1, inner.Length - 2);
                        }

                        // Code content is shown literally in a monospace font. Its background
                        // follows the "SurfaceVariantBrush" resource.
                        var code = new Run(inner)
                        {
                            FontFamily = new FontFamily("Consolas, Courier New")
                        };
                        code.SetResourceReference(TextElement.BackgroundProperty, "SurfaceVariantBrush");
                        inlines.Add(code);
                    }
                    else
                    {
                        var span = new Span();
                        if (character == '~')
                        {
                            span.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                        }
                        else
                        {
                            // A run of length 1 gives italic, 2 gives bold and 3 gives both.
                            if (delimiterLength >= 2)
                            {
                                span.FontWeight = FontWeights.Bold;
                            }

                            if (delimiterLength == 1 || delimiterLength == 3)
                            {
                                span.FontStyle = FontStyles.Italic;
                            }
                        }

                        // Emphasis content is parsed recursively and keeps the caller's
                        // allowLinks, so links inside emphasis inside a label stay disabled.
                        AppendInlines(span.Inlines, inner, depth + 1, allowLinks);
                        inlines.Add(span);
                    }

                    index = closingIndex + delimiterLength;
                    continue;
                }
            }

            // An unmatched delimiter adds only its current character, so the next character of the
            // same run is examined again as a possible shorter delimiter.
            buffer.Append(text[index++]);
        }

        if (buffer.Length > 0)
        {
            inlines.Add(new Run(buffer.ToString()));
        }
    }

    /// <summary>
    /// Returns the index where the closing delimiter starts, or -1. start is always at least 1, so
    /// reading text[index - 1] is in range.
    /// </summary>
    private static int FindClosing(string text, string delimiter, int start)
    {
        var character = delimiter[0];
        for (var index = start; index < text.Length; index++)
        {
            // While looking for emphasis, code spans are skipped whole, so in "*a `*` b*" the star
            // inside the code span is not taken as the closer. An unmatched backtick run is
            // skipped by its own length only.
            if (character != '`' && text[index] == '`')
            {
                var codeDelimiterLength = 1;
                while (index + codeDelimiterLength < text.Length &&
                       text[index + codeDelimiterLength] == '`')
                {
                    codeDelimiterLength++;
                }

                var codeClosing = FindClosing(text, new string('`', codeDelimiterLength), index + codeDelimiterLength);
                if (codeClosing >= 0)
                {
                    index = codeClosing + codeDelimiterLength - 1;
                }
                else
                {
                    index += codeDelimiterLength - 1;
                }

                continue;
            }

            if (text[index] != character)
            {
                continue;
            }

            // An odd number of preceding backslashes marks the character as escaped. Backticks
            // ignore this, since backslashes do not escape inside code.
            var slashCount = 0;
            for (var source = index - 1; source >= 0 && text[source] == '\\'; source--)
            {
                slashCount++;
            }

            var actualLength = 1;
            while (index + actualLength < text.Length && text[index + actualLength] == character)
            {
                actualLength++;
            }

            // A closing backtick run must match the opening length exactly. Other runs must be at
            // least as long, must follow non-whitespace, and an underscore run must not be
            // followed by a letter or digit.
            if ((character == '`' || slashCount % 2 == 0) &&
                actualLength >= delimiter.Length &&
                (character != '`' || actualLength == delimiter.Length) &&
                (character == '`' || !char.IsWhiteSpace(text[index - 1])) &&
                (character != '_' || index + actualLength == text.Length || !char.IsLetterOrDigit(text[index + actualLength])))
            {
                // For two- or three-character delimiters, a longer closing run is matched by its
                // last characters. For "**a***" the run starts at 3, so this returns 3+3-2=4 and
                // the content becomes "a*".
                return character == '`' || delimiter.Length < 2
                    ? index
                    : index + actualLength - delimiter.Length;
            }

            // Skips the rest of a run that did not qualify as a closer.
            index += actualLength - 1;
        }

        return -1;
    }

    /// <summary>
    /// On success, end is the index just past the link. end is also set when only the scheme check
    /// fails, so callers use it only on a true result.
    /// </summary>
    private static bool TryReadLink(string text, int start, out int end, out string label, out Uri? uri)
    {
        end = start;
        label = string.Empty;
        uri = null;

        string rawUri;
        if (text[start] == '<')
        {
            // In the "<uri>" form the label is the address itself, running up to the first '>'.
            var close = text.IndexOf('>', start + 1);
            if (close < 0)
            {
                return false;
            }

            label = text.Substring(start + 1, close - start - 1);
            rawUri = label;
            end = close + 1;
        }
        else
        {
            var labelEnd = FindBalancedEnd(text, start, '[', ']');
            // The balanced label must be followed directly by '(', so "[a] (b)" is not a link.
            if (labelEnd < 0 || labelEnd + 1 >= text.Length || text[labelEnd + 1] != '(')
            {
                return false;
            }

            var destinationEnd = FindBalancedEnd(text, labelEnd + 1, '(', ')');
            if (destinationEnd < 0)
            {
                return false;
            }

            label = text.Substring(start + 1, labelEnd - start - 1);
            rawUri = text.Substring(labelEnd + 2, destinationEnd - labelEnd - 2).Trim();
            if (rawUri.StartsWith("<", StringComparison.Ordinal))
            {
                var closing = rawUri.IndexOf('>');
                if (closing < 0)
                {
                    return false;
                }

                rawUri = rawUri.Substring(1, closing - 1);
            }
            else
            {
                var titleIndex = rawUri.IndexOf(" \"", StringComparison.Ordinal);
                if (titleIndex >= 0)
                {
                    rawUri = rawUri.Substring(0, titleIndex);
                }
            }

            rawUri = rawUri.Replace("\\(", "(").Replace("\\)", ")");
            end = destinationEnd + 1;
        }

        // Only absolute http and https addresses produce a link.
        return Uri.TryCreate(rawUri, UriKind.Absolute, out uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Returns the index of the closer that balances the opener at start, or -1. A backslash skips
    /// the next character, so "[a \] [b]](x)" returns the index of the final ']'.
    /// </summary>
    private static int FindBalancedEnd(string text, int start, char opening, char closing)
    {
        var depth = 0;
        for (var index = start; index < text.Length; index++)
        {
            if (text[index] == '\\')
            {
                index++;
                continue;
            }

            if (text[index] == opening)
            {
                depth++;
            }

            if (text[index] == closing && --depth == 0)
            {
                return index;
            }
        }

        return -1;
    }
}
