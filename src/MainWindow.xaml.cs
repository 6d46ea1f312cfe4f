/*
 * The one window. It creates the one Api, shows its origin and the cached dashboard, and sets the
 * dashboard as its DataContext, so the XAML binds every part of it. Each failure's message goes to
 * the status line; a 401 also empties the dashboard, while other failures keep the cached one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Stayover;

public partial class MainWindow : Window
{
    private readonly Api api = new();

    public MainWindow()
    {
        InitializeComponent();
        Server.Text = api.BaseUrl;
        DataContext = api.Cache();
        if (api.Token != "") Refresh(null, null);
    }

    protected override void OnClosed(EventArgs e)
    {
        api.Dispose();
        base.OnClosed(e);
    }

    private void SetServer(object sender, RoutedEventArgs e)
    {
        try
        {
            api.SetServer(Server.Text);
            Server.Text = api.BaseUrl;
            DataContext = api.Cache();
            Status.Text = "Server set.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private async void SignIn(object sender, RoutedEventArgs e)
    {
        try { await api.Login(Password.Password); }
        catch (Exception ex) { Status.Text = ex.Message; return; }
        Password.Clear();
        Refresh(null, null);
    }

    private async void Refresh(object sender, RoutedEventArgs e)
    {
        Status.Text = "Loading...";
        try
        {
            Dashboard dashboard = await api.Send<Dashboard>("/api/dashboard");
            api.SaveCache(dashboard);
            DataContext = dashboard;
            Status.Text = "Updated.";
        }
        catch (UnauthorizedAccessException ex) { DataContext = null; Status.Text = ex.Message; }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private void SignOut(object sender, RoutedEventArgs e)
    {
        api.Clear();
        DataContext = null;
        Status.Text = "Signed out.";
    }
}

/// <summary>Shows a cents total in US dollars, formatted as Balance.Amount formats it.</summary>
public sealed class Dollars : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => new Balance { Cents = (long)value }.Amount;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
