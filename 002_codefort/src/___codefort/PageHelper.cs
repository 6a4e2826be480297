using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace ___codefort
{
    /// <summary>
    /// Message box, reply and visual-tree helpers shared by the pages.
    /// </summary>
    public static class PageHelper
    {
        /// <summary>
        /// Shows a message box titled with the product name, with the error icon when isError is set.
        /// </summary>
        public static void ShowMessage(string message, bool isError)
        {
            MessageBox.Show(message, miralio.App.ProductName, MessageBoxButton.OK, isError ? MessageBoxImage.Error : MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads a service reply (fastest server, purpose download, allowed users). The reply is
        /// taken as plain text; surrounding white space is dropped.
        /// </summary>
        public static string DecodeResponse(string response)
        {
            return response == null ? string.Empty : response.Trim();
        }

        /// <summary>
        /// Returns the first dotted version number ("2.4.8") found in the reply after its XML
        /// declaration, or an empty string.
        /// </summary>
        public static string ExtractVersion(string response)
        {
            Match match = Regex.Match(Regex.Replace(response ?? string.Empty, @"<\?xml[^>]*\?>", string.Empty), @"\d+(\.\d+)+");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// Walks up the visual tree from element and returns the first parent of type T, or null.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                T match = element as T;
                if (match != null)
                    return match;
                element = VisualTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
