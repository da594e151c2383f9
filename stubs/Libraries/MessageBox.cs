// Stand-in for WPF's System.Windows.MessageBox: this build has no WPF, so a message goes to
// standard error as "caption: text".
using System;

namespace System.Windows
{
    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Hand }

    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.Error.WriteLine(caption + ": " + text);
        }
    }
}
