/*
 * Lists the guide topics, filters them from the search box, and renders the selected topic as a
 * FlowDocument. Search replaces the list with the matches and selects the first one. When nothing
 * matches, it hides the reader and shows the empty text. Selecting a topic rebuilds the whole
 * document: a title paragraph, then a heading and a body paragraph for each entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DouyinInteraction.Core.Presentation;

namespace DouyinInteraction.App;

public partial class UsageGuideWindow : Window
{
    public UsageGuideWindow()
    {
        InitializeComponent();
        TopicList.ItemsSource = UsageGuide.Topics;
        // Selecting index 0 raises Topic_Changed, which renders the first topic when one exists.
        TopicList.SelectedIndex = 0;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Guards against the handler running before TopicList is assigned.
        if (TopicList == null) return;
        var topics = UsageGuide.Search(SearchBox.Text);
        TopicList.ItemsSource = topics;
        // With no matches the selection becomes -1. Topic_Changed then returns early, so the
        // reader keeps its old document but is hidden below.
        TopicList.SelectedIndex = topics.Count == 0 ? -1 : 0;
        EmptyText.Visibility = topics.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Reader.Visibility = topics.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Topic_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Reader is checked for null for the same reason TopicList is checked in Search_Changed.
        if (TopicList.SelectedItem is not UsageGuideTopic topic || Reader == null) return;
        // An infinite ColumnWidth keeps the text in a single column that fills the reader.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 14,
            Foreground = (Brush)FindResource("TextBrush"),
            Background = Brushes.Transparent,
            PagePadding = new Thickness(8, 0, 16, 24),
            LineHeight = 25,
            ColumnWidth = double.PositiveInfinity
        };
        document.Blocks.Add(new Paragraph(new Run(topic.Title))
        {
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 20)
        });
        foreach (var entry in topic.Entries)
        {
            document.Blocks.Add(new Paragraph(new Run(entry.Heading))
            {
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 8)
            });
            document.Blocks.Add(new Paragraph(new Run(entry.Text))
            {
                Margin = new Thickness(0, 0, 0, 18)
            });
        }
        Reader.Document = document;
        // Scrolls back to the title so each newly selected topic opens at its top.
        document.Blocks.FirstBlock?.BringIntoView();
    }
}
