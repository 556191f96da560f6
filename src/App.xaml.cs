using System.Windows;

namespace Lycoris.Launcher;

public partial class App : Application
{
}
