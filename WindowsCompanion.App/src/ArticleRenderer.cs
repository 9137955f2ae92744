/*
 * Converts a small markdown subset into WPF blocks appended to a FlowDocument: figure lines, pipe
 * tables, headings and paragraphs, with bracketed links to terms, articles and actions. Append
 * walks the lines once and picks a block kind for each line, consuming extra lines for tables and
 * wrapped paragraphs. AddInlines splits text into plain runs and hyperlinks, checking each target
 * through the caller's lookup delegates. With forPrint set, links become plain text and table
 * colours are fixed brushes instead of theme resources.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using WindowsCompanion.Core;

namespace WindowsCompanion.App;

public static class ArticleRenderer
{
    public static void Append(FlowDocument document,string markdown,Func<string,GlossaryEntry?> findTerm,Action<string> openTerm,Func<string,HelpArticle?> findArticle,Action<string> openArticle,Func<string,ImageSource?>? findFigure=null,bool forPrint=false,IReadOnlyCollection<string>? allowedActions=null,Action<string>? openAction=null)
    {
        var lines=markdown.Replace("\r\n","\n").Split('\n');
        for(var index=0;index<lines.Length;index++)
        {var line=lines[index].Trim();if(line.Length==0)continue;
        // A figure line whose image cannot be found still appears, as a plain paragraph showing
        // its alt text.
        if(ArticleFigures.ParseLine(line) is {} imageLine)
        {var image=findFigure?.Invoke(imageLine.Id);if(image!=null){var picture=new System.Windows.Controls.Image{Source=image,Stretch=Stretch.Uniform,StretchDirection=System.Windows.Controls.StretchDirection.DownOnly,MaxWidth=Math.Min(image.Width,640),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,IsHitTestVisible=false};RenderOptions.SetBitmapScalingMode(picture,BitmapScalingMode.HighQuality);System.Windows.Automation.AutomationProperties.SetName(picture,imageLine.Alt);document.Blocks.Add(new BlockUIContainer(picture){Margin=new Thickness(0,0,0,8)});}
        else document.Blocks.Add(new Paragraph(new Run(imageLine.Alt)){Margin=new Thickness(0,0,0,15)});continue;}
        // A table starts only when a pipe line is followed by a separator row made of pipes,
        // colons, dashes and spaces, such as "| a | b |" then "|---|---|". Otherwise the line is
        // treated as a paragraph.
        if(line.StartsWith('|')&&index+1<lines.Length&&System.Text.RegularExpressions.Regex.IsMatch(lines[index+1],@"^\s*\|[\s:|\-]+\|\s*$"))
        {var headers=Cells(line);var table=new Table{CellSpacing=0,Margin=new Thickness(0,10,0,18)};for(var column=0;column<headers.Length;column++)table.Columns.Add(new TableColumn{Width=new GridLength(column==headers.Length-1?2:1,GridUnitType.Star)});var group=new TableRowGroup();
        // Each row gets exactly one cell per header column, so missing cells render empty and
        // extra cells are dropped. With three headers the column widths are 1*, 1* and 2*.
        void AddRow(string[] cells,bool header){var row=new TableRow();for(var column=0;column<headers.Length;column++){var paragraph=new Paragraph{Margin=new Thickness(0),FontSize=15,LineHeight=25};AddInlines(paragraph,column<cells.Length?cells[column]:"",findTerm,openTerm,findArticle,openArticle,forPrint,allowedActions,openAction);
        var cell=new TableCell(paragraph){Padding=new Thickness(9),BorderThickness=new Thickness(0,0,0,1),FontWeight=header?FontWeights.SemiBold:FontWeights.Normal};if(forPrint){cell.BorderBrush=System.Windows.Media.Brushes.Gray;cell.Background=header?System.Windows.Media.Brushes.WhiteSmoke:System.Windows.Media.Brushes.White;}else{cell.SetResourceReference(TableCell.BorderBrushProperty,"ControlStrongStrokeColorDefaultBrush");cell.SetResourceReference(TextElement.BackgroundProperty,header?"ControlFillColorSecondaryBrush":"ApplicationBackgroundBrush");}row.Cells.Add(cell);}group.Rows.Add(row);}
        // Skips the header and separator lines and takes each following pipe line as a body row.
        // It then steps back one line, because the outer loop's increment would otherwise skip the
        // first line after the table.
        table.RowGroups.Add(group);AddRow(headers,true);index+=2;for(;index<lines.Length&&lines[index].Trim().StartsWith('|');index++)AddRow(Cells(lines[index].Trim()),false);index--;document.Blocks.Add(table);continue;}
        var paragraphBlock=new Paragraph{Margin=new Thickness(0,0,0,15)};var paragraphLines=new List<string>{line};
        // A heading is always a single line with leading '#' and spaces removed, so "## Setup"
        // becomes "Setup". Any other line absorbs the following non-blank lines into one
        // space-joined paragraph, stopping before a line that starts a heading, table, figure,
        // numbered item or dash/star item.
        if(paragraphLines[0].StartsWith('#'))
        {paragraphLines[0]=paragraphLines[0].TrimStart('#',' ');paragraphBlock.FontSize=20;paragraphBlock.FontWeight=FontWeights.SemiBold;paragraphBlock.Margin=new Thickness(0,16,0,12);paragraphBlock.KeepWithNext=forPrint;}
        else while(index+1<lines.Length&&!string.IsNullOrWhiteSpace(lines[index+1])&&!System.Text.RegularExpressions.Regex.IsMatch(lines[index+1],@"^\s*(#|\||!\[|\d+\.\s|[-*]\s)"))paragraphLines.Add(lines[++index].Trim());
        AddInlines(paragraphBlock,string.Join(" ",paragraphLines),findTerm,openTerm,findArticle,openArticle,forPrint,allowedActions,openAction);document.Blocks.Add(paragraphBlock);}
    }
    /// <summary>
    /// Strips the outer pipes and splits on the inner ones, so "| a | b |" yields ["a","b"].
    /// </summary>
    private static string[] Cells(string line)=>line.Trim('|').Split('|').Select(x=>x.Trim()).ToArray();

private static void AddInlines(Paragraph paragraph,string text,Func<string,GlossaryEntry?> findTerm,Action<string> openTerm,Func<string,HelpArticle?> findArticle,Action<string> openArticle,bool forPrint,IReadOnlyCollection<string>? allowedActions,Action<string>? openAction)
    {
        var position=0;
        // Matches [label](kind:id), where kind is term, article or action and id is lowercase
        // hyphen-separated words. The lookbehind rejects a match preceded by '!', a backslash or
        // another '[', so image syntax is not read as a link.
        foreach(System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text,@"(?<!!|\\|\[)\[([^\[\]\r\n]+)\]\((term|article|action):([a-z0-9]+(?:-[a-z0-9]+)*)\)"))
        {
            paragraph.Inlines.Add(new Run(text[position..match.Index]));
            var kind=match.Groups[2].Value;
            var id=match.Groups[3].Value;
            // An action link is live only if its id is in SafeActions.Ids and in allowedActions
            // and an openAction handler is set, so a null allowedActions disables every action.
            // Term and article links need a non-null lookup result, and a blank label never links.
            var exists=!string.IsNullOrWhiteSpace(match.Groups[1].Value)&&(kind=="term"?findTerm(id)!=null:kind=="article"?findArticle(id)!=null:kind=="action"&&SafeActions.Ids.Contains(id)&&allowedActions?.Contains(id,StringComparer.Ordinal)==true&&openAction!=null);
            // Unresolved targets and printed output keep only the label text.
            if(!exists||forPrint)
                paragraph.Inlines.Add(new Run(match.Groups[1].Value));
            else
            {
                var link=kind=="action"?ContentLinks.CreateAction(match.Groups[1].Value):ContentLinks.Create(match.Groups[1].Value);
                if(kind=="action")
                {
                    link.Tag=id;link.ToolTip=WindowsActions.Label(id)+"\n"+UiText.Get("ShortcutHelp");System.Windows.Automation.AutomationProperties.SetName(link,match.Groups[1].Value);
                    // The null-forgiving call relies on the exists check above, which required
                    // openAction to be set.
                    link.Click+=(_,_)=>openAction!(id);
                }
                else
                {
                    link.ToolTip=UiText.Get("InternalLinkHelp");
                    link.Click+=(_,_)=>{if(kind=="term")openTerm(id);else openArticle(id);};
                }
                paragraph.Inlines.Add(link);
            }
            position=match.Index+match.Length;
        }
        // Text after the last match is appended even when it is empty.
        paragraph.Inlines.Add(new Run(text[position..]));
    }
}
