// Plain stand-in for the membership web service (login.php, status.php, register_api.php), for
// trying the program and for the tests. Start it, then point the program at it with ALVERA_API_URL.
using SignInService;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var server = new SignInServer(prefix);
server.Start();
Console.WriteLine($"Servicio de cuentas (stand-in) en {prefix}. Ctrl+C para salir.");
await Task.Delay(Timeout.Infinite);
