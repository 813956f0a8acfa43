// Plain stand-in for the program's web services (sign-in, ads config, download register, plug-in
// updates), for trying the program and for the tests. Start it, then point the program at it with
// ALVERA_API_URL. Arguments: its address, and the folder whose plug-ins it serves.
using WebServices;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
string pluginsFolder = args.Length > 1 ? args[1] : "plugins";
var server = new StandInServer(prefix, pluginsFolder);
server.Start();
Console.WriteLine($"Servicios web (stand-in) en {prefix}, plugins de {Path.GetFullPath(pluginsFolder)}. Ctrl+C para salir.");
await Task.Delay(Timeout.Infinite);
