// Stand-in for the maker's splash screen: a plain window with one line of text.
using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.VeriStand.CommonUI
{
    public class SplashScreen : Window
    {
        public static SplashScreen Singleton { get; } = new SplashScreen();

        private SplashScreen()
        {
            WindowStyle = WindowStyle.None;
            SizeToContent = SizeToContent.WidthAndHeight;
            Content = new TextBlock { Text = "StimulusProfileEditor", Margin = new Thickness(32) };
        }
    }
}
