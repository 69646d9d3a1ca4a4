using System.IO;
using System.Windows;

namespace Fifa09Launcher;

public partial class MainWindow : Window
{
    /// <summary>The game's folder beside the launcher; the game runs with it as working directory.</summary>
    public static string BinDir => Path.Combine(AppContext.BaseDirectory, "bin");
    public static string GameExe => Path.Combine(BinDir, "fifa09.exe");

    public MainWindow()
    {
        InitializeComponent();
    }
}
