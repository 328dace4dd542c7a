// The start: loads the menu (or the scene whose path is the first argument), then reads commands,
// one a line, from standard input.
using System;

namespace FutureTrain.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var player = new Player(Console.Out);
            player.Start(args.Length > 0 ? args[0] : MainMenu.ScenePath);
            string line;
            while (!player.QuitRequested && (line = Console.ReadLine()) != null) player.Execute(line);
            return 0;
        }
    }
}
