/*
 * Previews a popup message in this window. On load it reads command-line switches that choose
 * which buttons appear and supply the message, either inline or from a file, then renders it.
 * Rendering turns HTML, or markup that is already XAML, into a FlowDocument for the scroll viewer.
 * The viewer's margin shifts depending on whether the message contains its own image. The Render
 * button runs the same path with the text box contents and the checkbox state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Markup;
using System.IO;
using System.Security.Policy;

namespace PopupPreview
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Base width of the warning grid; when the redirect marker is shown the grid grows by
        /// _redirectlist_Width, e.g. 300 + 299 = 599.
        /// </summary>
        private double _width_GridWarning = 300;
        private double _redirectlist_Width = 299;
        public MainWindow()
        {
            InitializeComponent();

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var args = Environment.GetCommandLineArgs();
            string strMsg = string.Empty;
            var needRedirectList = false;
            var needCancel = false;
            var needContinue = false;
            if (args != null && args.Length > 0)
            {

                // Starts at 1 because the first entry from GetCommandLineArgs is the program
                // itself; unrecognised arguments are skipped, and matching is exact and
                // case-sensitive.
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] == "/r")
                        needRedirectList = true;
                    else if (args[i] == "/c")
                        needContinue = true;
                    else if (args[i] == "/x")
                        needCancel = true;
                    else if (args[i] == "/f" && i + 1 < args.Length)
                    {
                        var filename = args[i + 1];
                        try
                        {
                            strMsg = File.ReadAllText(filename);
                        }
                        catch (Exception ex)
                        {
                            // On a read failure strMsg keeps whatever an earlier switch set, and
                            // the filename is still skipped below.
                            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        i++;
                    }
                    else if (args[i] == "/m" && i + 1 < args.Length)
                    {
                        strMsg = args[i + 1];
                        i++;
                    }
                }

                btnredirect.Visibility = needRedirectList ? Visibility.Visible : Visibility.Collapsed;
                btncontiue.Visibility = needContinue ? Visibility.Visible : Visibility.Collapsed;
                btncancel.Visibility = needCancel ? Visibility.Visible : Visibility.Collapsed;


                // With no message the button visibility is still applied, but the checkbox, layout
                // and rendering are left untouched.
                if (strMsg.Length > 0)
                {
                    TextBox_EnterMsg.Text = strMsg;
                    // The checkbox is set opposite to /r so that pressing Render later reproduces
                    // the layout chosen here.
                    Chkbox_Full.IsChecked = !needRedirectList;
                    if (needRedirectList)
                    {
                        warning.Width = _width_GridWarning;
                        RedirectMarker.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        warning.Width = _width_GridWarning + _redirectlist_Width;
                        RedirectMarker.Visibility = Visibility.Visible;
                    }
                    LoadPopup(strMsg);
                }
            }
        }

        public void LoadPopup(string Message)
        {
            Thickness _margin;
            // A case-insensitive "<img " means the message brings its own picture, so the default
            // icon is hidden and the text starts at the icon's left edge; otherwise the text
            // starts past the icon plus a 5-unit gap, e.g. left 10 and width 32 give 47.
            if (Message.IndexOf("<img ", 0, StringComparison.OrdinalIgnoreCase) != -1)
            {
                defMessageImg.Visibility = Visibility.Collapsed;
                _margin = mainmessageScroller.Margin;
                mainmessageScroller.Margin = new Thickness(defMessageImg.Margin.Left, _margin.Top, _margin.Right, _margin.Bottom);
            }
            else
            {
                defMessageImg.Visibility = Visibility.Visible;
                _margin = mainmessageScroller.Margin;
                mainmessageScroller.Margin = new Thickness(defMessageImg.Margin.Left + defMessageImg.Width + 5d, _margin.Top, _margin.Right, _margin.Bottom);
            }

            SetHTMLTextBlock(Message, TextBlock_mainmessage);
        }

        private void SetHTMLTextBlock(string html, FlowDocumentScrollViewer flowViewer)
        {
            string xamlContent;
            FlowDocument output = null;
            try
            {
                // Passes through unchanged only when the text begins exactly with "<FlowDocument"
                // at index 0, so leading whitespace sends it through the converter.
                if (html.IndexOf("<FlowDocument", 0, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    xamlContent = html;
                }
                else
                {
                    xamlContent = HtmlToXamlConvert.HtmlToXamlConverter.ConvertHtmlToXaml(html, true);
                }
                output = (FlowDocument)XamlReader.Parse(xamlContent);
            }
            catch
            {
                // Conversion, parse or cast failures return silently, leaving the previously shown
                // document in place.
                return;
            }

            try
            {
                flowViewer.Document = output;
            }
            catch
            {
            }
        }

        private void SetHTMLTextBlock(string html, TextBlock boundHtmlBlock)
        {
            string xamlContent;
            InlineCollection inlineParts;

            try
            {
                // Unlike the FlowDocument check, this prefix test is case-sensitive.
                if (html.IndexOf("<Section", 0) == 0)
                {
                    xamlContent = html;
                }
                else
                {
                    xamlContent = HtmlToXamlConvert.HtmlToXamlConverter.ConvertHtmlToXaml(html, false);
                }
                // Only the inlines of the first block are used, and that block must be a
                // Paragraph; any other shape throws and lands in the catch below.
                inlineParts = ((Paragraph)((Section)XamlReader.Parse(xamlContent)).Blocks.FirstBlock).Inlines;

            }
            catch (Exception ex)
            {
                // On failure the TextBlock is emptied before the error is shown, so stale content
                // never stays visible.
                boundHtmlBlock.Inlines.Clear();
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Copied into an array first, so the loop does not enumerate the parsed collection
            // while its elements are moved into the TextBlock.
            Inline[] inlines = new Inline[inlineParts.Count];
            inlineParts.CopyTo(inlines, 0);
            boundHtmlBlock.Inlines.Clear();
            foreach (Inline i in inlines)
            {
                // An exact type comparison, so only plain Hyperlink instances get the navigation
                // handler, with their focus rectangle removed.
                if (i.GetType() == typeof(Hyperlink))
                {
                    var hLink = i as Hyperlink;
                    hLink.FocusVisualStyle = null;
                    hLink.RequestNavigate += Hyperlink_RequestNavigate;
                }
                boundHtmlBlock.Inlines.Add(i);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the link text as given; launch errors are reported, and Handled stops any
                // further navigation attempt.
                System.Diagnostics.Process.Start(e.Uri.OriginalString);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        private void Button_Render_Click(object sender, RoutedEventArgs e)
        {
            var strMsg = TextBox_EnterMsg.Text;
            // Only an explicit true widens the grid; unchecked or indeterminate falls to the
            // narrow layout.
            if (Chkbox_Full.IsChecked == true)
            {
                warning.Width = _width_GridWarning + _redirectlist_Width;
                RedirectMarker.Visibility = Visibility.Visible;
            }
            else
            {
                warning.Width = _width_GridWarning;
                RedirectMarker.Visibility = Visibility.Hidden;
            }
            LoadPopup(strMsg);

        }
    }
}
