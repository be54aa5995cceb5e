/*
 * Renders a chat message written in a Markdown-like syntax as a WPF FlowDocument inside a scroll
 * viewer. Build walks the lines once and recognises display formulas, fenced code, pipe tables,
 * bare LaTeX lines, headings, bullets and quotes; every other non-blank line becomes a plain
 * paragraph. Text inside paragraphs, table cells and headings goes through InlineText, which
 * handles bold, code spans, links and inline math. Every formula goes through MathView. Headings
 * are collected during the walk, and when there are three or more a contents block of links is put
 * at the top.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObmeTia
{
    internal static class RichMessage
    {
        public static UIElement Build(string text, bool user, Action<string> execute = null)
        {
            var document=new FlowDocument{FontFamily=new FontFamily("Microsoft YaHei UI"),FontSize=16,LineHeight=28,PagePadding=new Thickness(0),Background=Brushes.Transparent};
            // Carriage returns are stripped before splitting, so CRLF and LF input give the same
            // lines. Null text becomes one blank line, which gives an empty document.
            var lines=(text??"").Replace("\r","").Split('\n');
            var headings=new System.Collections.Generic.List<Paragraph>();
            // Branches that consume several lines advance i themselves and end with continue, so
            // the loop's own i++ moves to the first unconsumed line.
            for(int i=0;i<lines.Length;i++)
            {
                string line=lines[i];
                if(line.TrimStart().StartsWith("$$")||line.TrimStart().StartsWith("\\["))
                {
                    string formula=line.Trim();
                    string closing=formula.StartsWith("$$")?"$$":@"\]";
                    // Both openers and both closers are two characters long, so one Substring(2)
                    // and one Length-2 work for either kind. For example, "$$a+b$$" becomes
                    // "a+b$$" and then "a+b".
                    formula=formula.Substring(2);
                    // j looks ahead, appending lines until the text ends with the closer; i only
                    // jumps to j when a closer was found.
                    int j=i;
                    while(!formula.EndsWith(closing)&&j+1<lines.Length)formula+="\n"+lines[++j];
                    // If no closer is found, only the current line is consumed and it is shown
                    // with its opener, so the following lines still render normally.
                    if(formula.EndsWith(closing)){formula=formula.Substring(0,formula.Length-2);i=j;}
                    else formula=line.Trim();
                    document.Blocks.Add(new BlockUIContainer(MathView(formula)));
                    continue;
                }
                // The language tag is whatever follows the backticks. The inner loop leaves i on
                // the closing fence, which the outer i++ then skips. Without a closing fence, the
                // code runs to the end of the message.
                if(line.StartsWith("```"))
                {
                    string language=line.Substring(3).Trim(),code="";
                    while(++i<lines.Length&&!lines[i].StartsWith("```"))code+=lines[i]+"\n";
                    var box=new StackPanel{Background=new SolidColorBrush(Color.FromRgb(246,247,249))};
                    var copy=new Button{Content=(language.Length==0?"代码":language)+" · 复制",HorizontalAlignment=HorizontalAlignment.Right,Padding=new Thickness(8,3,8,3)};
                    string copied=code;
                    // Clipboard errors are swallowed, so a failed copy does nothing instead of
                    // throwing from the click handler.
                    copy.Click+=(s,e)=>{try{Clipboard.SetText(copied);}catch{}};
                    box.Children.Add(copy);
                    // The run button appears only when a callback was passed and the tag is
                    // powershell, ps1 or pwsh in any case; the callback receives the raw block
                    // text.
                    if(execute!=null&&(language.Equals("powershell",StringComparison.OrdinalIgnoreCase)||language.Equals("ps1",StringComparison.OrdinalIgnoreCase)||language.Equals("pwsh",StringComparison.OrdinalIgnoreCase)))
                    {
                        var run=new Button{Content="检查后在本机执行…",HorizontalAlignment=HorizontalAlignment.Right,Padding=new Thickness(8,4,8,4),ToolTip="需要本机完全访问，并逐次确认；不会在服务器执行"};
                        run.Click+=(s,e)=>execute(copied);box.Children.Add(run);
                    }
                    var codeDocument=new FlowDocument{PagePadding=new Thickness(8),FontFamily=new FontFamily("Consolas"),FontSize=14};
                    var paragraph=new Paragraph{Margin=new Thickness(0)};int pos=0;
                    // Strings on one line, // or # comments to the end of the line, and the listed
                    // keywords are coloured; the text between matches is added uncoloured. For
                    // example, x = "a" # b gives "x = " plain, "a" in quotes brown, and "# b"
                    // green.
                    foreach(Match m in Regex.Matches(code,"(\"[^\"\\r\\n]*\"|'[^'\\r\\n]*'|//[^\\r\\n]*|#[^\\r\\n]*|\\b(?:if|else|return|def|class|import|from|for|while|try|catch|public|private|static|var|const|let|async|await|function|true|false|null|None|True|False)\\b)"))
                    {
                        paragraph.Inlines.Add(new Run(code.Substring(pos,m.Index-pos)));paragraph.Inlines.Add(new Run(m.Value){Foreground=m.Value.StartsWith("#")||m.Value.StartsWith("//")?Brushes.SeaGreen:m.Value.StartsWith("\"")||m.Value.StartsWith("'")?Brushes.Brown:Brushes.RoyalBlue});pos=m.Index+m.Length;
                    }
                    paragraph.Inlines.Add(new Run(code.Substring(pos)));codeDocument.Blocks.Add(paragraph);
                    // The vertical scrollbar is disabled so the box grows with its content, while
                    // long lines scroll horizontally.
                    box.Children.Add(new RichTextBox{Document=codeDocument,IsReadOnly=true,BorderThickness=new Thickness(0),Background=Brushes.Transparent,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled});
                    document.Blocks.Add(new BlockUIContainer(box));continue;
                }
                // A table starts at a line containing a pipe whose next line is a separator of at
                // least three dashes, optionally after a pipe or colon.
                if(i+1<lines.Length&&line.Contains("|")&&Regex.IsMatch(lines[i+1],@"^\s*\|?\s*:?-{3,}"))
                {
                    var table=new Table{CellSpacing=0,BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(1)};
                    var group=new TableRowGroup();table.RowGroups.Add(group);
                    // Row 0 is the header. Row 1 only steps past the separator line and adds no
                    // row. For header, separator, two body rows and then a blank line starting at
                    // i=0, the loop breaks with i=4 on the blank line, and the i-- below makes the
                    // outer i++ land there again.
                    for(int row=0;;row++)
                    {
                        if(row==1){i++;if(i>=lines.Length||!lines[i].Contains("|"))break;continue;}
                        // The outer pipes are trimmed before splitting, so each row's cell count
                        // comes from its own inner pipes.
                        var tr=new TableRow();string[] values=lines[i].Trim().Trim('|').Split('|');
                        foreach(string value in values){var p=new Paragraph{Margin=new Thickness(6)};InlineText(p,value.Trim());tr.Cells.Add(new TableCell(p){BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(.5),Background=row==0?Brushes.AliceBlue:Brushes.Transparent});}
                        group.Rows.Add(tr);i++;if(i>=lines.Length||!lines[i].Contains("|"))break;
                    }
                    i--;document.Blocks.Add(table);continue;
                }
                if(string.IsNullOrWhiteSpace(line))continue;
                // Lines using these commands are shown as formulas unless they look like a drive
                // path or URL. Following lines that begin with an operator command, = or + are
                // joined onto the line with spaces.
                if(Regex.IsMatch(line,@"\\(?:leq|geq|times|div|frac|sqrt)\b")&&!line.Contains(":\\")&&!line.Contains("://"))
                {
                    while(i+1<lines.Length&&Regex.IsMatch(lines[i+1].TrimStart(),@"^(?:\\(?:times|cdot|div|leq|geq)\b|[=+])"))line+=" "+lines[++i].Trim();
                    document.Blocks.Add(new BlockUIContainer(MathView(line))); continue;
                }
                var block=new Paragraph{Margin=new Thickness(0,3,0,9)};
                var heading=Regex.Match(line,@"^(#{1,6})\s+(.+)$");
                if(heading.Success)
                {
                    // The font size drops by 1.5 per hash: # gives 23.5, ### gives 20.5 and ######
                    // gives 16. A heading that is entirely \text{...} is flattened to plain text.
                    block.FontSize=25-heading.Groups[1].Length*1.5;block.FontWeight=FontWeights.SemiBold;line=heading.Groups[2].Value;if(Regex.IsMatch(line,@"^\\text\{[^{}]*\}$"))line=ReadableMath(line);headings.Add(block);
                }
                else if(Regex.IsMatch(line,@"^\s*[-*+]\s+"))line=Regex.Replace(line,@"^\s*[-*+]\s+","•  ");
                else if(line.StartsWith("> ")){line=line.Substring(2);block.Foreground=Brushes.SlateGray;block.BorderBrush=Brushes.LightSteelBlue;block.BorderThickness=new Thickness(3,0,0,0);block.Padding=new Thickness(10,0,0,0);}
                // Bullet markers were replaced by a bullet character and "> " quotes were stripped
                // and given a left border before this step, so every kind of line gets the same
                // inline parsing.
                InlineText(block,line);document.Blocks.Add(block);
            }
            if(headings.Count>=3)
            {
                var contents=new Paragraph{Margin=new Thickness(0,0,0,18)};contents.Inlines.Add(new Bold(new Run("目录\n")));
                // The link text is the heading's rendered text, and clicking it scrolls that
                // heading paragraph into view.
                foreach(var heading in headings){var target=heading;var link=new Hyperlink(new Run(new System.Windows.Documents.TextRange(heading.ContentStart,heading.ContentEnd).Text.Trim()));link.Click+=(s,e)=>target.BringIntoView();contents.Inlines.Add(link);contents.Inlines.Add(new LineBreak());}
                // Inserting before the first block puts the contents at the top of the message.
                document.Blocks.InsertBefore(document.Blocks.FirstBlock,contents);
            }
            // Both scrollbars are off, so the viewer shows the document at its laid-out size
            // instead of scrolling inside itself.
            return new FlowDocumentScrollViewer{Document=document,IsToolBarVisible=false,IsSelectionEnabled=true,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Background=Brushes.Transparent,Focusable=true};
        }
        /// <summary>
        /// Matches inline markup from left to right and adds the text between matches as plain
        /// runs. Group 2 is bold, 3 is a code span, 4 and 5 are a link, and 6 and 7 are $...$ or
        /// \(...\) math.
        /// </summary>
        private static void InlineText(Paragraph paragraph,string text)
        {
            int pos=0;
            // The first alternative that matches at a position wins. The lazy bold pattern makes
            // "**a** and **b**" two bold runs instead of one.
            foreach(Match m in Regex.Matches(text,@"(\*\*(.+?)\*\*|`([^`]+)`|\[([^\]]+)\]\(([^)]+)\)|\$([^$\n]+)\$|\\\((.+?)\\\))"))
            {
                paragraph.Inlines.Add(new Run(text.Substring(pos,m.Index-pos)));
                if(m.Groups[2].Success)paragraph.Inlines.Add(new Bold(new Run(m.Groups[2].Value)));
                else if(m.Groups[3].Success)paragraph.Inlines.Add(new Run(m.Groups[3].Value){FontFamily=new FontFamily("Consolas"),Background=Brushes.WhiteSmoke});
                else if(m.Groups[6].Success||m.Groups[7].Success)paragraph.Inlines.Add(new InlineUIContainer(MathView(m.Groups[6].Success?m.Groups[6].Value:m.Groups[7].Value)){BaselineAlignment=BaselineAlignment.Center});
                else
                {
                    Uri uri;
                    if(Uri.TryCreate(m.Groups[5].Value,UriKind.Absolute,out uri)&&(uri.Scheme=="https"||uri.Scheme=="http"))
                    {
                        var link=new Hyperlink(new Run(m.Groups[4].Value)){NavigateUri=uri};
                        // External links change the user's local session; ask instead of treating
                        // untrusted model/source text as a command to execute or navigate.
                        link.RequestNavigate+=(s,e)=>{e.Handled=true;if(MessageBox.Show("在浏览器打开：\n"+e.Uri.AbsoluteUri,"外部链接",MessageBoxButton.OKCancel)==MessageBoxResult.OK)Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri){UseShellExecute=true});};
                        paragraph.Inlines.Add(link);
                    }
                    else paragraph.Inlines.Add(new Run(m.Groups[4].Value));
                }
                pos=m.Index+m.Length;
            }
            // The tail after the last match is always added, as an empty run when nothing remains.
            paragraph.Inlines.Add(new Run(text.Substring(pos)));
        }
        /// <summary>
        /// Tries the formula renderers in order: a non-null NativeFormula result for text with CJK
        /// characters, then plain text for CJK formulas without structural commands, then a WpfMath
        /// image, and finally the raw text.
        /// </summary>
        internal static UIElement MathView(string formula)
        {
            // Some importers/models serialize LaTeX as "\\times" or "\\leq".  In JSON
            // that arrives as escaped backslashes; WPF cannot read that as a command.
            formula=Regex.Replace(formula,@"\\\\(?=[a-zA-Z])",@"\");
            if(Regex.IsMatch(formula,@"[\u3400-\u9fff]"))
            {
                var doc=NativeFormula.TryBuild(formula,0);
                if(doc!=null){doc.Margin=new Thickness(4,8,4,8);doc.ToolTip=formula;return doc;}
            }
            // Most hand-written formulas are Chinese expressions with operators like ≤,×,
            // \text{...} and subscripts.  WpfMath has no glyphs for those Chinese characters
            // and draws dotted squares, while WPF's plain text renderer handles them reliably.
            if(Regex.IsMatch(formula,@"[\u3400-\u9fff]")&&!Regex.IsMatch(formula,@"\\(?:frac|sqrt|sum|int|begin)\b"))
                return new TextBlock{Text=ReadableMath(formula),TextWrapping=TextWrapping.Wrap,FontFamily=new FontFamily("Microsoft YaHei UI"),FontSize=16,Margin=new Thickness(4,8,4,8),ToolTip="数学表达式"};
            // Formulas longer than 4000 characters are sent to the raw-text fallback by the throw,
            // just like parse or render errors.
            try
            {
                if(formula.Length>4000)throw new InvalidOperationException();
                var tex=WpfMath.Parsers.WpfTeXFormulaParser.Instance.Parse(formula);
                // The image is rendered at scale 60 and shown at a third of the bitmap's size, and
                // DownOnly stops it from being enlarged.
                var png=WpfMath.Extensions.RenderToPng(tex,60,0,0,"Arial");var bitmap=new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                // right away; Freeze makes the bitmap immutable.
                using(var mem=new MemoryStream(png)){bitmap.BeginInit();bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.StreamSource=mem;bitmap.EndInit();bitmap.Freeze();}
                return new Image{Source=bitmap,Width=bitmap.Width/3,Height=bitmap.Height/3,Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(3),ToolTip=formula};
            }
            catch{return new TextBox{Text=formula,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new Thickness(0),ToolTip="此公式暂不支持排版，保留原文"};}
        }
        /// <summary>
        /// Removes \text{} and \mathrm{} wrappers without nested braces and maps known commands to
        /// symbols. It leaves unknown commands unchanged, unescapes \% and turns \, into a space.
        /// "\text{a}\leq 5\times 3" becomes "a≤ 5× 3". The whole letter run is the lookup key, so
        /// \leq is never read as \le followed by q.
        /// </summary>
        internal static string ReadableMath(string value)
        {
            var symbols=new Dictionary<string,string>{{"leq","≤"},{"le","≤"},{"geq","≥"},{"ge","≥"},{"times","×"},{"cdot","·"},{"div","÷"},{"neq","≠"},{"approx","≈"},{"pm","±"},{"infty","∞"},{"to","→"}};
            value=Regex.Replace(value,@"\\(?:text|mathrm)\{([^{}]*)\}","$1");
            value=Regex.Replace(value,@"\\([a-zA-Z]+)\b",m=>symbols.ContainsKey(m.Groups[1].Value)?symbols[m.Groups[1].Value]:m.Value);
            return value.Replace(@"\%","%").Replace(@"\,"," ").Trim();
        }
    }
}
