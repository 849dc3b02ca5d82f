// SKELETON: to be written (issue 4)
using System.Windows;

namespace ForeverLauncher
{
    internal sealed class LauncherWindow
    {
        public readonly Window Window;
        public LauncherWindow(Application app) { Window = new Window(); }
    }
}
