// Stand-in for the maker's message dialogs: an exception is shown in a plain message box.
using System;
using System.Windows;

namespace NationalInstruments.VeriStand.CommonUI
{
    public static class MessageDialog
    {
        public static void ShowException(Exception exception, string title)
        {
            MessageBox.Show(exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
