using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace NorsaTec;

/// <summary>Shows the notices of the third-party packages that the program ships.</summary>
internal sealed class LicensesWindow : Window
{
    private const string Resource = "NorsaTec.Assets.ThirdPartyNotices.txt";

    private LicensesWindow(string text)
    {
        Title = "Open source licenses";
        Width = 640;
        Height = 560;
        SetResourceReference(BackgroundProperty, "Bg");
        Content = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Margin = new Thickness(12),
        };
    }

    public static void ShowNotices(Window? owner)
    {
        using Stream? stream = typeof(LicensesWindow).Assembly.GetManifestResourceStream(Resource);
        string text = stream is null ? "The notices are missing from this build." : new StreamReader(stream).ReadToEnd();
        var window = new LicensesWindow(text) { WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        if (owner is not null) window.Owner = owner;
        window.Show();
    }
}
