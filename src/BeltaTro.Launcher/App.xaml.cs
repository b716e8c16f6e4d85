namespace BeltaTro.Launcher;

public partial class App : System.Windows.Application
{
}
