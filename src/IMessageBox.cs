/*
 * Puts the WPF MessageBox behind an interface; DefaultMessageBox only forwards, and other
 * implementations can record the messages instead.
 */
using System.Windows;

namespace Configurator
{
    public interface IMessageBox
    {
        void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon);
    }

    public class DefaultMessageBox : IMessageBox
    {
        public void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            MessageBox.Show(text, caption, button, icon);
        }
    }
}
