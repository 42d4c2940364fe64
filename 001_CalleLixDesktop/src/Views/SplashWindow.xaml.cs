/*
 * Startup splash that shows "v" plus the assembly version from AppVersion.Of, with "0.1.0" passed
 * as its default, and exposes SetStatus for progress text.
 */
using System.Windows;
using CalleLix.Application;

namespace CalleLix.Desktop.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + AppVersion.Of(typeof(SplashWindow).Assembly, "0.1.0");
    }

    public void SetStatus(string s) => StatusText.Text = s;
}
