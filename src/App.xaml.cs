using System.IO;
using System.Windows;

namespace WebsiteManager;

public partial class App : Application
{
    /// <summary>The one API client of the program.</summary>
    public static Api Api { get; } = new(new Store(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebsiteManager")));
}
