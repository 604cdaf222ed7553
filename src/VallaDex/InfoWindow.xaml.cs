/*
 * Shows a block of text in a modal window owned by a window the caller passes in.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VallaDex
{
    /// <summary>
    /// Interaction logic for InfoWindow.xaml
    /// </summary>
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            this.Loaded += new RoutedEventHandler(InfoWindow_Loaded);
            this.Closing += new CancelEventHandler(InfoWindow_Closing);

            this.InitializeComponent();
        }

        #region Event
        void InfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        void InfoWindow_Closing(object sender, CancelEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Sets the owner before showing so the dialog stays tied to it, then appends the text and
        /// blocks until the window closes; reusing one instance would add to the earlier text.
        /// </summary>
        public void ShowDialog(Window owner, string info)
        {
            this.Owner = owner;
            AppendText(info);
            this.ShowDialog();
        }

        private void AppendText(string text)
        {
            this._txtInfo.AppendText(text);
            this._txtInfo.ScrollToEnd();
        }
    }

}
