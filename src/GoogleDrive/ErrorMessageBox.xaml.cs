/*
 * Shows a modal message window with the system exclamation icon and reports whether the user
 * confirmed it. ShowMessageBox is the only way to open it: it builds the window through the
 * private constructor and returns true only when SelectFolderButtonClick has set DialogResult.
 * Closing through OkCancelButtonClick or the window frame leaves DialogResult unset, so the result
 * is false.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace GoogleDrive
{
    public partial class ErrorMessageBox
    {
        private ErrorMessageBox(string title, string headerText, string subText, bool twoButtonMode, string secondButtonText)
        {
            InitializeComponent();
            // Made from the shared system icon's handle, so no bitmap or GDI handle is left to free.
            MessageBoxImage.Source = Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Exclamation.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            Title = title;
            HeaderLabel.Text = headerText;
            SubLabel.Text = subText;

            // In one-button mode the remaining button becomes a plain OK button: IsDefault lets
            // Enter press it, and clearing IsCancel means Escape no longer does.
            if (!twoButtonMode)
            {
                OptionalButton.Visibility = Visibility.Hidden;
                OkCancelButton.Content = Properties.Resources.BUTTON_TEXT_OK;
                OkCancelButton.IsCancel = false;
                OkCancelButton.IsDefault = true;
            }
            else
                OptionalButton.Content = secondButtonText;
        }

        public static bool ShowMessageBox(string title, string headerText, string subText, bool twoButtonMode = false, string secondButtonText = "" )
        {
            var errorMessageBox = new ErrorMessageBox(title, headerText, subText, twoButtonMode, secondButtonText);
            return errorMessageBox.ShowDialog() ?? false;
        }

        private void SelectFolderButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OkCancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
