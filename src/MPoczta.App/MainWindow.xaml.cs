/*
 * Code-behind that connects window events to MainViewModel, read from DataContext, and to the
 * WebView2 preview. Loading the window reloads the model, and so does closing the account dialog
 * with a result of true. Each change of the model's Preview puts its HTML into the browser.
 * Double-clicking an attachment saves it under AppServices.PreviewDir and opens it through the
 * shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace MPoczta.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Set here so that the core created by EnsureCoreWebView2Async keeps its browser data
        // under AppServices.WebViewDir.
        Browser.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = AppServices.WebViewDir };
        ViewModel.PropertyChanged += Preview_Changed;
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync();

    private async void AddAccount_Click(object sender, RoutedEventArgs e)
    {
        if (new AccountWindow { Owner = this }.ShowDialog() == true) await ViewModel.LoadAsync();
    }

    private async void Preview_Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Preview) || ViewModel.Preview is not { } preview) return;
        await Browser.EnsureCoreWebView2Async();
        Browser.NavigateToString(preview.Html);
    }

    private void Attachment_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (((ListBox)sender).SelectedItem is not AttachmentVm attachment) return;
        string path = attachment.SaveTo(AppServices.PreviewDir);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
