// The start of the program (stands in for the Unity player on a phone): reads typed commands, one a line, from
// standard input and prints their output on standard output; the game's Debug.Log lines go to standard error.
using System;

namespace Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			using (Host host = new Host().Start())
			{
				Console.Out.WriteLine("ready: tap NAME, type NAME TEXT, drag X1 Y1 X2 Y2, key KEY, wait SECONDS, screen, quit");
				// A second Player started with GAME_SERVER_URL set to this address meets this one (co-op, duel, chat).
				Console.Out.WriteLine("game server: " + host.ServerUrl);
				string line;
				while (!host.Quit && (line = Console.In.ReadLine()) != null)
				{
					string output = host.Execute(line);
					if (output.Length > 0) Console.Out.WriteLine(output);
					Console.Out.Flush();
				}
			}
			return 0;
		}
	}
}
