// Stand-in for the game's executable: loads the mods and runs frames from script actions.
namespace Celeste
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
