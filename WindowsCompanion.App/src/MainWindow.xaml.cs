/*
 * The main help browser: an article list filtered by mode (all, bookmarks or history) and by
 * search text, the open article rendered into a FlowDocument, and a licence bar. Reading state
 * comes from ReadingLibrary as snapshots, and each change runs library call, then ApplyReading,
 * then RefreshList, so the list and the bookmark toggle follow what was stored. Selecting a list
 * item opens the article, which records a visit. The window does no licence work itself: it raises
 * ManageLicenseRequested and RetryLicenseRequested and is given snapshots through ApplyLicense.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsCompanion.Core;
using WindowsCompanion.Core.Licensing;

namespace WindowsCompanion.App;

public partial class MainWindow : Window
{
    private readonly HelpContent _content;
    private readonly ReadingLibrary _library;
    /// <summary>
    /// Empty until the constructor loads the library, so RefreshList never meets null lists.
    /// </summary>
    private ReadingSnapshot _reading = new([], []);
    /// <summary>
    /// Null while no article is open; bookmark, print and feedback handlers check it.
    /// </summary>
    private HelpArticle? _article;
    /// <summary>
    /// RefreshList treats any value but "bookmarks" and "history" as the full article list.
    /// </summary>
    private string _mode = "all";

    public event EventHandler? ManageLicenseRequested;
    public event EventHandler? RetryLicenseRequested;

    public MainWindow(HelpContent content, ReadingLibrary library)
    {
        _content = content;
        _library = library;
        InitializeComponent();
        ((ThemePalette)Resources["Palette"]).Attach(Resources);
        Title = UiText.Get("ProductName");
        var preferences = WindowPreferences.Load();
        preferences.Restore(this);
        ListColumn.Width = new GridLength(preferences.ListWidth);
        // The list may take no more than the article pane leaves it.
        SizeChanged += (_, _) => ListColumn.MaxWidth = PaneLayout.MaxListWidth(ContentGrid.ActualWidth);
        Closing += (_, _) => WindowPreferences.Save(this, ListColumn.ActualWidth);
        // Loaded while _article is still null, so the bookmark toggle starts unchecked.
        ApplyReading(_library.Load());
        // Checked after loading, so ListModeChanged finds every control in place.
        AllChoice.IsChecked = true;
        // Disables bookmark and print and hides the banner until an article is chosen.
        ShowArticle(null);
    }

    /// <summary>
    /// Locks the list and the article while the licence can't be used, and shows its state.
    /// </summary>
    public void ApplyLicense(LicenseSnapshot snapshot)
    {
        // Hidden, unlike Collapsed, keeps the grid's space in the layout while it can't be used.
        ContentGrid.Visibility = snapshot.CanUse ? Visibility.Visible : Visibility.Hidden;
        // The bar shows in every state but Full, with Retry only when CanUse is false.
        LicenseBar.Visibility = snapshot.State == AccessState.Full ? Visibility.Collapsed : Visibility.Visible;
        RetryButton.Visibility = snapshot.CanUse ? Visibility.Collapsed : Visibility.Visible;
        LicenseStatus.Text = LicenseText(snapshot);
    }

    /// <summary>
    /// A Trial date is shown in local time as the current culture's short date; a null ExpiresAt
    /// gives an empty argument.
    /// </summary>
    internal static string LicenseText(LicenseSnapshot snapshot) => snapshot.State switch
    {
        AccessState.Trial => UiText.Format("LicenseTrial", snapshot.ExpiresAt?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? ""),
        AccessState.Full => UiText.Get("LicenseFull"),
        AccessState.Expired => UiText.Get("LicenseExpired"),
        // LicenseCoordinator shows "Checking" until its first check finishes.
        _ => snapshot.ErrorMessage == "Checking" ? UiText.Get("LicenseChecking") : UiText.Format("LicenseError", snapshot.ErrorMessage ?? ""),
    };

    private void LicenseClick(object sender, RoutedEventArgs e) => ManageLicenseRequested?.Invoke(this, EventArgs.Empty);

    private void RetryClick(object sender, RoutedEventArgs e) => RetryLicenseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A failed result still carries the last known snapshot, so the lists keep showing it.
    /// </summary>
    private void ApplyReading(ReadingResult result)
    {
        _reading = result.Snapshot;
        // An error code is turned into a text key by prefixing "Reading" to it.
        ReadingStatus.Text = result.Error is { } error ? UiText.Get("Reading" + error) : "";
        BookmarkToggle.IsChecked = _article is not null && _reading.Bookmarks.Any(entry => entry.ArticleId == _article.Id);
    }

    private void ListModeChanged(object sender, RoutedEventArgs e)
    {
        // Only radio buttons whose Tag is a string change the mode.
        if (sender is RadioButton { Tag: string mode })
        {
            _mode = mode;
            RefreshList();
        }
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchInput.Text.Trim();
        // Cleared on each change, so only one link, for the current query, is ever shown.
        WebSearchText.Inlines.Clear();
        WebSearchText.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (query.Length != 0)
        {
            var link = ContentLinks.CreateSearch(query);
            link.Click += (_, _) => OpenWeb(WebSearch.CreateUri(query).AbsoluteUri);
            WebSearchText.Inlines.Add(link);
        }
        RefreshList();
    }

    private void RefreshList()
    {
        // Bookmark and history entries are mapped to current articles in snapshot order; an id the
        // content no longer has yields null and OfType drops it.
        IEnumerable<HelpArticle> articles = _mode switch
        {
            "bookmarks" => _reading.Bookmarks.Select(entry => _content.FindArticle(entry.ArticleId)).OfType<HelpArticle>(),
            "history" => _reading.History.Select(entry => _content.FindArticle(entry.ArticleId)).OfType<HelpArticle>(),
            _ => _content.Articles,
        };
        var query = SearchInput.Text.Trim();
        // An empty query keeps every article; otherwise a case-insensitive match in the title or
        // the body under the current culture keeps it.
        var shown = articles.Where(article => query.Length == 0
            || article.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || article.Body.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        ArticleList.ItemsSource = shown;
        // Reselecting the open article is ignored by ArticleSelected, since it is already shown.
        ArticleList.SelectedItem = shown.FirstOrDefault(article => article.Id == _article?.Id);
        CountText.Text = UiText.ArticleCount(shown.Count);
        ClearHistoryButton.Visibility = _mode == "history" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearHistoryClick(object sender, RoutedEventArgs e)
    {
        ApplyReading(_library.ClearHistory());
        // Refreshed so the history view empties at once.
        RefreshList();
    }

    private void ArticleSelected(object sender, SelectionChangedEventArgs e)
    {
        // The id check stops RefreshList's reselection from opening the same article again and
        // recording a second visit.
        if (ArticleList.SelectedItem is HelpArticle article && article.Id != _article?.Id)
        {
            OpenArticle(article.Id);
        }
    }

    private void OpenArticle(string id)
    {
        // An id with no article, such as a link to content not shipped, is ignored.
        if (_content.FindArticle(id) is not { } article)
        {
            return;
        }
        ShowArticle(article);
        // ShowArticle sets _article first, so ApplyReading's bookmark check sees the new article.
        ApplyReading(_library.RecordVisit(article.Id));
        // Refreshed so the history view shows the new visit and the selection follows the open
        // article.
        RefreshList();
    }

    private void ShowArticle(HelpArticle? article)
    {
        _article = article;
        BookmarkToggle.IsEnabled = PrintButton.IsEnabled = article is not null;
        Banner.Visibility = article is null ? Visibility.Collapsed : Visibility.Visible;
        // Cleared first, so a null article leaves an empty viewer.
        ArticleViewer.Document = null;
        if (article is null)
        {
            return;
        }
        ArticleTitle.Text = article.Title;
        LanguageLabel.Text = UiText.ContentLanguage(article.Locale, CultureInfo.CurrentUICulture.Name);
        BannerImage.Source = article.Image is { } image ? FindFigure(image) : null;
        // Gives the banner image its alt text as its automation name, or an empty one.
        AutomationProperties.SetName(BannerImage, article.ImageAlt ?? "");
        var document = new FlowDocument { FontFamily = ContentTypography.ForLocale(article.Locale), PagePadding = new Thickness(4, 0, 16, 16) };
        // Term links call ShowTerm, article links OpenArticle and action links RunAction; printing
        // passes no-op callbacks and true in the same position.
        ArticleRenderer.Append(document, article.Body, _content.FindTerm, ShowTerm, _content.FindArticle, OpenArticle, FindFigure, false, article.Actions, RunAction);
        // The sources heading and links are added after the body only when the article has any.
        if (article.Sources.Count != 0)
        {
            var sources = new Paragraph(new Run(UiText.Get("Sources"))) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) };
            document.Blocks.Add(sources);
            foreach (var source in article.Sources)
            {
                var link = ContentLinks.Create(source.Title);
                link.ToolTip = source.Url;
                link.Click += (_, _) => OpenWeb(source.Url);
                document.Blocks.Add(new Paragraph(link) { Margin = new Thickness(0, 0, 0, 4) });
            }
        }
        ArticleViewer.Document = document;
    }

    /// <summary>
    /// Figures are PNG files named by figure id; a missing one renders as its alt text.
    /// </summary>
    private static ImageSource? FindFigure(string id)
    {
        var path = Path.Combine(App.ContentDirectory, "figures", id + ".png");
        if (!File.Exists(path))
        {
            return null;
        }
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file at EndInit, so the file isn't kept open; Freeze makes the
        // bitmap unchangeable and usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void ShowTerm(string id)
    {
        if (_content.FindTerm(id) is { } entry)
        {
            // A reading, when present, goes above the definition with a blank line between.
            var text = entry.Reading is null ? entry.Definition : entry.Reading + "\n\n" + entry.Definition;
            MessageBox.Show(this, text, entry.Term, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// ArticleRenderer links only the actions the open article lists.
    /// </summary>
    private void RunAction(string id)
    {
        try
        {
            // A failure to open shows as a warning box instead of ending the program.
            WindowsActions.Open(id);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError(exception);
        }
    }

    private void OpenWeb(string url)
    {
        try
        {
            // A malformed URL makes the Uri constructor throw, which the catch below also shows.
            WindowsActions.OpenWeb(new Uri(url));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError(exception);
        }
    }

    private void ShowError(Exception exception) =>
        MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

    private void BookmarkClick(object sender, RoutedEventArgs e)
    {
        if (_article is not null)
        {
            // ApplyReading sets the toggle back from the snapshot, so a failed save undoes the click.
            ApplyReading(_library.SetBookmark(_article.Id, BookmarkToggle.IsChecked == true));
            // Refreshed so the bookmarks view adds or drops the article at once.
            RefreshList();
        }
    }

    private void PrintClick(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        // The print dialog only opens when an article is open, since the null check comes first.
        if (_article is null || dialog.ShowDialog() != true)
        {
            return;
        }
        // The page takes the printer's printable area, and an infinite ColumnWidth keeps the text
        // in one column instead of FlowDocument's default columns.
        var document = new FlowDocument
        {
            FontFamily = ContentTypography.ForLocale(_article.Locale),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,
        };
        document.Blocks.Add(new Paragraph(new Run(_article.Title)) { FontSize = 24, FontWeight = FontWeights.SemiBold });
        // Links do nothing on paper, so the callbacks are no-ops.
        ArticleRenderer.Append(document, _article.Body, _content.FindTerm, _ => { }, _content.FindArticle, _ => { }, FindFigure, true, _article.Actions);
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, _article.Title);
    }

    private void FeedbackClick(object sender, RoutedEventArgs e)
    {
        // With no article open this is general feedback.
        var image = _article?.Image is { } id ? FindFigure(id) : null;
        // Shown without blocking, so the main window stays usable while feedback is written.
        new FeedbackWindow(_article, articleImage: image) { Owner = this }.Show();
    }

    private void ScreenshotSearchClick(object sender, RoutedEventArgs e) =>
        new ScreenshotSearchWindow { Owner = this }.Show();
}
