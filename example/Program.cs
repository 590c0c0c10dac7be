// The host's part: starts the game stand-in, loads the plugin as the loader does, enters a world
// and reads the player's typed commands from standard input.
var host = Host.Start();
System.Console.WriteLine("Type a command (help lists them).");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (!host.Do(line)) break;
}
if (!host.Quit) host.Do("quit");
