/*
 * Sends collected log text to an AI analysis server and shows the Markdown answer, model name,
 * reasoning text, token usage and elapsed time in one panel. The constructor stores its inputs and
 * starts a spinner. AnalyzeAsync runs when the panel loads and again from Analyze_Click, and it
 * moves the panel between three exclusive states through ShowLoading, ShowError and ShowResult.
 * RenderResult is a small line-based Markdown reader. It groups content into bordered cards, one
 * for each level-1 or level-2 heading, and places code, tables, rules, lists, quotes and
 * paragraphs inside the current card. _resultMarkdown keeps the raw answer so Copy_Click can put
 * it on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinecraftConnectTool.Views.Pages
{
    public partial class AiAnalyzePanel : UserControl
    {
        private readonly string _logContent;
        private readonly string _pageName;
        private readonly string _serverUrl;
        private readonly int _timeoutSeconds;
        /// <summary>
        /// Drives the loading spinner; it is started in the constructor and in ShowLoading, and
        /// stopped by ShowError and ShowResult.
        /// </summary>
        private readonly DispatcherTimer _rotationTimer;
        /// <summary>
        /// Stays within [0, 360): it starts at 0 and moves in steps of 5, so it reaches exactly 360
        /// and resets to 0.
        /// </summary>
        private double _rotationAngle;
        /// <summary>
        /// Raw Markdown of the last result, used only for copying; ShowLoading clears it, so Copy
        /// yields an empty string while a retry is running.
        /// </summary>
        private string _resultMarkdown = "";

        /// <summary>
        /// Raised only by Back_Click; the host decides how the panel is closed.
        /// </summary>
        public event EventHandler CloseRequested;

        public AiAnalyzePanel(string logContent, string pageName, string serverUrl, int timeoutSeconds)
        {
            InitializeComponent();

            _logContent = logContent ?? "";
            _pageName = pageName ?? "";
            _serverUrl = serverUrl ?? "";
            // A zero or negative timeout falls back to 120 seconds, so 0 becomes 120 and -5
            // becomes 120.
            _timeoutSeconds = timeoutSeconds > 0 ? timeoutSeconds : 120;

            PageNameText.Text = "(" + _pageName + ")";
            LoadingPageName.Text = "来源: " + _pageName;

            // 30 ms ticks at 5 degrees each give 72 ticks per turn, about 2.16 seconds per
            // revolution.
            _rotationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _rotationTimer.Tick += (s, e) =>
            {
                _rotationAngle += 5;
                if (_rotationAngle >= 360) _rotationAngle = 0;
                LoadingRotation.Angle = _rotationAngle;
            };
            _rotationTimer.Start();

            // The analysis starts on Loaded so the named XAML elements exist; each Loaded event
            // starts a new request.
            Loaded += (s, e) => AnalyzeAsync();
        }

        private async Task AnalyzeAsync()
        {
            ShowLoading();

            // Times only the HTTP exchange: it is stopped when the response arrives, so parsing
            // and rendering are not counted.
            var sw = Stopwatch.StartNew();

            try
            {
                // These checks sit inside the try block but return before any request, leaving the
                // error panel with the retry button showing.
                if (string.IsNullOrWhiteSpace(_serverUrl))
                {
                    ShowError("未配置AI服务器地址，无法使用AI分析功能。");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_logContent))
                {
                    ShowError("没有可用的日志内容，请先运行联机操作。");
                    return;
                }

                using (var client = new HttpClient())
                {
                    // When this timeout expires, HttpClient throws TaskCanceledException, which
                    // the first catch turns into a timeout message.
                    client.Timeout = TimeSpan.FromSeconds(_timeoutSeconds);
                    // The request body is a JSON object with one field, logContent; JObject
                    // escapes the log text when it serializes it.
                    var body = new JObject { ["logContent"] = _logContent };
                    var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(_serverUrl + "/api/analyze/log", content);
                    sw.Stop();
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // The status is checked before the body is parsed, so an error status shows its
                    // body as sent; a non-JSON body on a success status ends in the general catch.
                    if (!response.IsSuccessStatusCode)
                    {
                        Dispatcher.Invoke(() => ShowError($"请求失败: {response.StatusCode}\n{responseBody}"));
                        return;
                    }

                    JObject json = JObject.Parse(responseBody);

                    // A missing "success" field reads as false and counts as failure; a value that
                    // can't convert to bool throws and ends in the general catch.
                    if (!json.Value<bool>("success"))
                    {
                        string msg = json.Value<string>("message") ?? "分析失败";
                        Dispatcher.Invoke(() => ShowError(msg));
                        return;
                    }

                    // data may be missing; RenderResponse reads every field null-safely, so an
                    // absent data object shows an empty result.
                    JToken data = json["data"];
                    // Formatted to one decimal place, so 3.46 seconds shows as "3.5s".
                    string elapsed = sw.Elapsed.TotalSeconds.ToString("F1") + "s";
                    Dispatcher.Invoke(() => RenderResponse(data, elapsed));
                }
            }
            catch (TaskCanceledException)
            {
                // Must come before the general catch, since TaskCanceledException is also an
                // Exception; a timeout therefore gets its own message.
                sw.Stop();
                Dispatcher.Invoke(() => ShowError("请求超时，请检查 AiAnalyze 服务端是否运行"));
            }
            catch (Exception ex)
            {
                // Catches connection failures, JSON parse errors on a success status, and any
                // other exception, and shows the exception message.
                sw.Stop();
                Dispatcher.Invoke(() => ShowError("分析异常: " + ex.Message));
            }
        }

        /// <summary>
        /// Fills the result view from the data object; each optional part (model, reasoning, usage)
        /// hides its tag when empty, and the elapsed tag always shows.
        /// </summary>
        private void RenderResponse(JToken data, string elapsed)
        {
            RenderResult(data?.Value<string>("result") ?? "");
            ModelUsedText.Text = data?.Value<string>("model") ?? "";
            ModelTag.Visibility = string.IsNullOrWhiteSpace(ModelUsedText.Text) ? Visibility.Collapsed : Visibility.Visible;

            ReasoningText.Text = data?.Value<string>("reasoningContent") ?? "";
            // The reasoning is collapsed again for every new result, even if the user expanded it
            // last time.
            ReasoningExpander.IsExpanded = false;
            ReasoningPanel.Visibility = string.IsNullOrWhiteSpace(ReasoningText.Text) ? Visibility.Collapsed : Visibility.Visible;

            // A missing or non-object usage gives null, so all three counts read 0 and the usage
            // tag stays hidden.
            var usage = data?["usage"] as JObject;
            long inputTokens = ReadTokenCount(usage, "prompt_tokens");
            long outputTokens = ReadTokenCount(usage, "completion_tokens");
            long totalTokens = ReadTokenCount(usage, "total_tokens");
            InputTokensText.Text = "输入token: " + inputTokens;
            OutputTokensText.Text = "输出token: " + outputTokens;
            TotalTokensText.Text = "总token: " + totalTokens;
            // The usage tag shows if any one count is positive, e.g. 0 input, 0 output and 50
            // total still shows it.
            UsageTag.Visibility = inputTokens > 0 || outputTokens > 0 || totalTokens > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            ElapsedText.Text = elapsed;
            TimeTag.Visibility = Visibility.Visible;

            // Scrolls back to the top so a new result starts at its beginning, not at the last
            // scroll position.
            ResultPanel.ScrollToTop();
            ShowResult();
        }

        /// <summary>
        /// Only JSON integer tokens count: 12 gives 12, while the string "12", the float 12.0 and
        /// -3 give 0, as does an integer too big for long, because TryParse fails on it.
        /// </summary>
        private static long ReadTokenCount(JObject usage, string name)
        {
            JToken token = usage?[name];
            return token != null
                && token.Type == JTokenType.Integer
                && long.TryParse(token.ToString(), out long value)
                && value >= 0
                    ? value
                    : 0;
        }

        /// <summary>
        /// Walks the lines once, top to bottom. Checks are tried in order: heading, fence, table,
        /// rule, list item, quote, blank line, and anything else joins the open paragraph. An empty
        /// answer still produces one default card with only its title.
        /// </summary>
        private void RenderResult(string markdown)
        {
            _resultMarkdown = markdown ?? "";
            ResultBlocks.Children.Clear();
            // Converts CRLF and lone CR line endings to LF before splitting, so "a\r\nb\rc"
            // becomes three lines.
            string[] lines = _resultMarkdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StackPanel section = null;
            StringBuilder paragraph = new StringBuilder();

            Action flushParagraph = () =>
            {
                if (paragraph.Length == 0)
                    return;
                section.Children.Add(CreateMarkdownText(paragraph.ToString().TrimEnd()));
                paragraph.Clear();
            };

            for (int i = 0; i < lines.Length; i++)
            {
                string rawLine = lines[i];
                // Indentation is removed only for matching; rawLine keeps it for list indents,
                // table cells and paragraph text.
                string line = rawLine.TrimStart();
                // Needs 1 to 6 '#' followed by a space, a tab or the end of the line: "## Title"
                // and "##" match, but "#Title" and "####### x" (seven hashes) do not.
                var heading = Regex.Match(line, @"^(#{1,6})(?:[ \t]+(.*)|$)");

                if (heading.Success)
                {
                    flushParagraph();
                    int level = heading.Groups[1].Length;
                    // Removes optional closing hashes, so "## Setup ##" gives the title "Setup".
                    string title = Regex.Replace(heading.Groups[2].Value, @"[ \t]+#+[ \t]*$", "").TrimEnd();
                    // The first heading, or any level-1 or level-2 heading, opens a new card.
                    // Deeper headings become bold lines inside the current card, sized 16, 15, 14
                    // and 13 for levels 3 to 6.
                    if (section == null || level <= 2)
                        section = CreateSection(title, level);
                    else
                    {
                        var subheading = CreateMarkdownText(title);
                        subheading.FontWeight = FontWeights.Bold;
                        subheading.FontSize = Math.Max(13, 19 - level);
                        subheading.LineHeight = subheading.FontSize + 8;
                        section.Children.Add(subheading);
                    }
                    continue;
                }

                // Content that comes before any heading goes into a default card at level 2.
                if (section == null)
                    section = CreateSection("分析结果", 2);

                // An opening fence is three or more backticks or tildes; any text after it on that
                // line is ignored.
                var fence = Regex.Match(line, @"^(`{3,}|~{3,})(.*)$");
                if (fence.Success)
                {
                    flushParagraph();
                    string fenceText = fence.Groups[1].Value;
                    var code = new StringBuilder();
                    bool first = true;
                    // Reads lines until a closing fence and leaves i on that fence, which the
                    // outer i++ then skips. An unclosed fence takes every remaining line.
                    while (++i < lines.Length)
                    {
                        string current = lines[i].Trim();
                        // A closing line, once trimmed, must be at least as long as the opening
                        // fence and made only of its character: ``` or ````` close ```, but `` and
                        // ~~~ do not.
                        if (current.Length >= fenceText.Length && current.Trim(fenceText[0]).Length == 0)
                            break;
                        if (!first)
                            code.Append('\n');
                        // Code lines keep their original indentation, because lines[i] is appended
                        // untrimmed.
                        code.Append(lines[i]);
                        first = false;
                    }
                    var codeText = new TextBlock
                    {
                        Text = code.ToString(),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = new FontFamily("Consolas, Courier New")
                    };
                    codeText.SetResourceReference(TextBlock.ForegroundProperty, "OnSurfaceBrush");
                    section.Children.Add(CreateContentBorder(codeText));
                }
                else if (i + 1 < lines.Length
                    && rawLine.Contains("|")
                    && IsTableSeparator(lines[i + 1])
                    && ParseTableCells(rawLine).Count == ParseTableCells(lines[i + 1]).Count)
                {
                    // A table starts at a line with a pipe whose next line is a separator row with
                    // the same cell count; for example "| a | b |" followed by "|---|---|"
                    // qualifies.
                    flushParagraph();
                    var rows = new List<List<string>>();
                    rows.Add(ParseTableCells(rawLine));
                    // Skips the header and separator rows; body rows continue while a line
                    // contains a pipe and is not blank.
                    i += 2;
                    while (i < lines.Length && lines[i].Contains("|") && !string.IsNullOrWhiteSpace(lines[i]))
                        rows.Add(ParseTableCells(lines[i++]));
                    // Steps back one line because the outer loop will increment i, so the first
                    // non-table line is not skipped.
                    i--;
                    section.Children.Add(CreateTable(rows));
                }
                else if (Regex.IsMatch(line, @"^(?:\*\s*){3,}$|^(?:-\s*){3,}$|^(?:_\s*){3,}$"))
                {
                    // A rule is three or more '*', '-' or '_' with optional spaces, such as "- -
                    // -". It is tested before lists, so "* * *" becomes a divider rather than a
                    // list item.
                    flushParagraph();
                    var divider = new Separator { Margin = new Thickness(0, 4, 0, 4) };
                    divider.SetResourceReference(Control.BackgroundProperty, "DividerBrush");
                    section.Children.Add(divider);
                }
                else if (Regex.Match(line, @"^(?:[-*+]\s+|(\d+)[.)]\s+)(.*)$") is var list && list.Success)
                {
                    // Ordered items keep their number but always use ". ", so "2) foo" shows as
                    // "2. foo"; unordered markers -, * and + all show as a bullet.
                    flushParagraph();
                    string marker = list.Groups[1].Success ? list.Groups[1].Value + ". " : "• ";
                    var item = CreateMarkdownText(marker + list.Groups[2].Value);
                    // Indents by 4 px per leading whitespace character, capped at 24 characters
                    // (96 px); two spaces give 8 px, and a tab counts as one character.
                    item.Margin = new Thickness(Math.Min(rawLine.Length - line.Length, 24) * 4, 0, 0, 2);
                    section.Children.Add(item);
                }
                else if (line.StartsWith(">", StringComparison.Ordinal))
                {
                    // Each quoted line becomes its own box with a 3 px left bar, so consecutive
                    // '>' lines are not merged.
                    flushParagraph();
                    var quote = CreateContentBorder(CreateMarkdownText(line.Substring(1).TrimStart()));
                    quote.BorderThickness = new Thickness(3, 0, 0, 0);
                    section.Children.Add(quote);
                }
                else if (string.IsNullOrWhiteSpace(rawLine))
                {
                    // A blank line ends the current paragraph.
                    flushParagraph();
                }
                else
                {
                    // Consecutive plain lines collect into one paragraph, joined by line breaks.
                    paragraph.AppendLine(rawLine);
                }
            }

            // Emits a paragraph still open at the end of the text.
            flushParagraph();
        }

        /// <summary>
        /// Adds a card to ResultBlocks with a bold title: 18 pt for level 1 and 16 pt for level 2,
        /// with a floor of 13. It returns the card's inner panel so later blocks can be appended to
        /// it.
        /// </summary>
        private StackPanel CreateSection(string title, int level = 2)
        {
            var content = new StackPanel();
            var heading = CreateMarkdownText(title);
            heading.FontSize = Math.Max(13, 20 - level * 2);
            heading.LineHeight = heading.FontSize + 8;
            heading.FontWeight = FontWeights.Bold;
            heading.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
            content.Children.Add(heading);

            var border = CreateContentBorder(content);
            border.Padding = new Thickness(16);
            border.CornerRadius = new CornerRadius(12);
            ResultBlocks.Children.Add(border);
            return content;
        }

        /// <summary>
        /// Inline formatting is left to FormattedTextBlock through MarkdownText; this helper only
        /// applies the shared size, spacing, wrapping and theme colour.
        /// </summary>
        private static FormattedTextBlock CreateMarkdownText(string text)
        {
            var block = new FormattedTextBlock
            {
                MarkdownText = text,
                FontSize = 13,
                LineHeight = 22,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "OnSurfaceBrush");
            return block;
        }

        /// <summary>
        /// The shared rounded, themed box that sections, code blocks, quotes and tables all wrap
        /// their content in; callers change its padding or border as needed.
        /// </summary>
        private static Border CreateContentBorder(UIElement content)
        {
            var border = new Border
            {
                Child = content,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 4, 0, 8)
            };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceVariantBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
            return border;
        }

        /// <summary>
        /// Each cell must be three or more hyphens with optional colons at either end: "|---|:--:|"
        /// matches, but "|--|" does not.
        /// </summary>
        private static bool IsTableSeparator(string line)
        {
            var cells = ParseTableCells(line);
            return cells.Count > 0 && cells.TrueForAll(cell => Regex.IsMatch(cell, @"^:?-{3,}:?$"));
        }

        /// <summary>
        /// Splits one table row into trimmed cells. One outer pipe is dropped at each end, unless
        /// the last one is escaped as "\|". Backslash escapes stay in the cell text, and pipes
        /// inside inline code do not split, so "| a | `b|c` |" gives "a" and "`b|c`".
        /// </summary>
        private static List<string> ParseTableCells(string line)
        {
            string value = line.Trim();
            if (value.StartsWith("|", StringComparison.Ordinal))
                value = value.Substring(1);
            if (value.EndsWith("|", StringComparison.Ordinal)
                && !value.EndsWith(@"\|", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 1);

            var cells = new List<string>();
            var cell = new StringBuilder();
            // Holds the length of the backtick run that opened an inline code span, or 0 outside
            // code; only a run of the same length closes it.
            int inlineCodeFence = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    cell.Append(value[i++]);
                    cell.Append(value[i]);
                }
                else if (value[i] == '`')
                {
                    int run = 1;
                    while (i + run < value.Length && value[i + run] == '`')
                        run++;
                    if (inlineCodeFence == 0)
                        inlineCodeFence = run;
                    else if (inlineCodeFence == run)
                        inlineCodeFence = 0;
                    cell.Append('`', run);
                    i += run - 1;
                }
                else if (value[i] == '|' && inlineCodeFence == 0)
                {
                    cells.Add(cell.ToString().Trim());
                    cell.Clear();
                }
                else
                {
                    cell.Append(value[i]);
                }
            }
            // The last cell is always added, so a line with no pipes yields one cell.
            cells.Add(cell.ToString().Trim());
            return cells;
        }

        /// <summary>
        /// Column count comes from the header row: short rows get empty cells, and extra cells are
        /// dropped. Borders are drawn only between cells, on the right of all but the last column
        /// and below all but the last row.
        /// </summary>
        private static Border CreateTable(List<List<string>> rows)
        {
            var grid = new Grid();
            int columns = rows[0].Count;
            for (int c = 0; c < columns; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int r = 0; r < rows.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < columns; c++)
                {
                    var cell = CreateMarkdownText(c < rows[r].Count ? rows[r][c] : "");
                    cell.Margin = new Thickness(0);
                    cell.FontSize = 12;
                    if (r == 0)
                        cell.FontWeight = FontWeights.Bold;
                    var border = new Border
                    {
                        Child = cell,
                        Padding = new Thickness(8, 5, 8, 5),
                        BorderThickness = new Thickness(0, 0, c + 1 < columns ? 1 : 0, r + 1 < rows.Count ? 1 : 0)
                    };
                    border.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
                    Grid.SetRow(border, r);
                    Grid.SetColumn(border, c);
                    grid.Children.Add(border);
                }
            }
            var table = CreateContentBorder(grid);
            table.Padding = new Thickness(0);
            table.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            return table;
        }

        /// <summary>
        /// Resets every result field and tag before a request, so a retry never shows parts of the
        /// previous answer.
        /// </summary>
        private void ShowLoading()
        {
            _resultMarkdown = "";
            ResultBlocks.Children.Clear();
            ModelUsedText.Text = "";
            ModelTag.Visibility = Visibility.Collapsed;
            InputTokensText.Text = "";
            OutputTokensText.Text = "";
            TotalTokensText.Text = "";
            UsageTag.Visibility = Visibility.Collapsed;
            ElapsedText.Text = "";
            TimeTag.Visibility = Visibility.Collapsed;
            ReasoningText.Text = "";
            ReasoningExpander.IsExpanded = false;
            ReasoningPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Collapsed;
            CopyButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Collapsed;
            _rotationTimer.Start();
        }

        /// <summary>
        /// The result panel and copy button are hidden, but retry stays available.
        /// </summary>
        private void ShowError(string msg)
        {
            _rotationTimer.Stop();
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ResultPanel.Visibility = Visibility.Collapsed;
            CopyButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Visible;
            ErrorText.Text = msg;
        }

        private void ShowResult()
        {
            _rotationTimer.Stop();
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Any clipboard exception is swallowed, so a failed copy does nothing visible.
            try { Clipboard.SetText(_resultMarkdown); } catch { }
        }

        /// <summary>
        /// Runs the whole flow again; ShowLoading at its start clears the previous result.
        /// </summary>
        private void Analyze_Click(object sender, RoutedEventArgs e)
        {
            AnalyzeAsync();
        }
    }
}
