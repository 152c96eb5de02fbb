// Stand-in for the game and BepInEx's start-up: a console host that loads the plug-ins and plays a script of commands.
//
// Usage: dotnet run --project example                 -> loads the plug-ins, lists the registered weapons, exits
//        dotnet run --project example -- script.txt   -> runs the script (one command a line)
//        dotnet run --project example -- -            -> runs the script read from standard input (also when stdin is redirected)
// The BepInEx folder is ./BepInEx (config in BepInEx/config, the player's own files in BepInEx/config/Arsenal).
// Plug-in log lines are printed as they come; each command echoes as "> command" and prints its own result lines.
//
// Commands (players P1 to P4, as many as the level holds; weapon = a registry id like arsenal.railgun, a vanilla name like Bow, or a game index):
//   give P1 <weapon>            put the weapon's pickup at P1's hand; the game picks it up (Fighting.PickUpWeapon)
//   aim P1 <y> <z>              set P1's aim stick (y up, z along the playfield); stays set
//   move P1 <x> <seconds>       hold the movement stick at x (-1..1, + is +z) for that long, then let go
//   jump P1                     press jump for one frame
//   attack P1                   press attack for one frame, then release
//   attack P1 hold <seconds>    hold attack that long, then release
//   attack P1 down / up         press attack and keep it held (other commands run meanwhile) / let it go; a frame each
//   block P1                    press the alt (block) button for one frame, then release
//   block P1 hold <seconds>     hold it that long, then release
//   block P1 down / up          press it and keep it held / let it go
//   throw P1                    press throw for one frame
//   drop P1                     the game's drop (Fighting.DropWeapon)
//   pickup <weapon> <y> <z>     put the weapon's pickup in the level at (0, y, z)
//   wait <seconds>              run the engine for that long
//   round start <modifierId>    start a round with that round modifier on (RoundModifiers), e.g. PortalStorm
//   round start                 start a round: only the modifiers set to Always (or drawn as Random) are on
//   round end                   end the round: the modifiers are reverted
//   preview <weapon>            show the weapon in the menu plug-in's preview pane
//   unload                      unload the level (SceneManager.LoadScene)
//   level [players]             build a fresh level (as at start) with 2 to 4 players (2 if not given)
//   state                       each player's health, alive/dead, position, weapon, ammo; the level's objects (a standing
//                               breakable among them)
//   # text                      a comment
// An unknown command, player or weapon prints one "error:" line and the run goes on.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            TextReader script = null;
            if (args.Length > 0 && args[0] != "-")
            {
                if (!File.Exists(args[0])) { Console.WriteLine("error: no script file " + args[0]); return 1; }
                script = new StreamReader(args[0]);
            }
            else if (args.Length > 0 || Console.IsInputRedirected) script = Console.In;
            // Standard input with nothing on it is no script either.
            if (script == Console.In && args.Length == 0 && Console.In.Peek() < 0) script = null;

            if (script == null)
            {
                foreach (string line in host.WeaponList()) Console.WriteLine(line);
                return 0;
            }

            host.NewLevel();
            string command;
            while ((command = script.ReadLine()) != null)
            {
                command = command.Trim();
                if (command.Length == 0 || command.StartsWith("#")) continue;
                Console.WriteLine("> " + command);
                string output = host.Run(command);
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
