// SKELETON: to be written (issue 3)
namespace ForeverLauncher
{
    public sealed class RaClient
    {
        public static void CloseAll() { }
    }
}
