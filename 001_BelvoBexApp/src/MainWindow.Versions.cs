/*
 * Gives the main window one HTTP client aimed at the configured portal address, with a fixed
 * User-Agent header.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelvoBex.Licence;

namespace BelvoBex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so all windows share this client; a request taking over ten minutes is cancelled.
    /// </summary>
    private static readonly HttpClient Versions = new()
    {
        BaseAddress = Configuration.AdressePortail,
        Timeout = TimeSpan.FromMinutes(10),
        DefaultRequestHeaders = { { "User-Agent", "BelvoBex.App/1" } },
    };
}
