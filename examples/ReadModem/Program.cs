// Reads one modem as the window does and prints its figures as the window's Upload sends them.
// Usage: ReadModem <Sagem|Bbox2|Fritzbox> [host] [user] [password]
using System;
using Modems;
using Newtonsoft.Json;

IModem modem = args[0] switch
{
    "Sagem" => new Sagem(),
    "Bbox2" => new Bbox2(),
    "Fritzbox" => new Fritzbox(),
    _ => throw new ArgumentException("Unknown modem: " + args[0]),
};

// As in MainWindow.action, only values given and non-empty replace the modem's defaults.
if (args.Length > 2 && args[2].Length > 0)
{
    modem.SetUser(args[2]);
}
if (args.Length > 3 && args[3].Length > 0)
{
    modem.SetPass(args[3]);
}
if (args.Length > 1 && args[1].Length > 0)
{
    modem.SetHost(args[1]);
}

if (!modem.Connect())
{
    Console.WriteLine("Failure");
    return 1;
}
Console.WriteLine(JsonConvert.SerializeObject(modem.Read()));
return 0;
