// Stand-in for Moonlight (host program), built by build.sh into a native Moonlight.exe (mkbundle), so that
// Process.GetProcessesByName("Moonlight") finds it. It talks to the Sunshine seat stand-ins (seats.py) on <host>:47989.
//   pair <host> --pin <pin>   pairs this client with the seat; exit 0 when the seat accepts the PIN.
//   stream <host> <app> ...   streams from a seat that this client paired with, until the connection ends.
// Like Moonlight, it keeps its client identity under HKCU\Software\Moonlight Game Streaming Project.
using System;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;

static class Moonlight
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "pair" && args[0] != "stream"))
        {
            Console.Error.WriteLine("usage: Moonlight pair <host> --pin <pin> | stream <host> <app> [options]");
            return 1;
        }
        string id;
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Moonlight Game Streaming Project"))
        {
            id = key.GetValue("uniqueid") as string;
            if (id == null) key.SetValue("uniqueid", id = Guid.NewGuid().ToString("N"));
        }
        using (var tcp = new TcpClient(args[1], 47989))
        {
            var reader = new StreamReader(tcp.GetStream());
            var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
            if (args[0] == "pair")
            {
                string pin = args.Length > 3 && args[2] == "--pin" ? args[3] : "";
                writer.WriteLine("PAIR " + pin + " " + id);
                string answer = reader.ReadLine();
                Console.WriteLine("pair " + args[1] + ": " + answer);
                return answer == "OK" ? 0 : 1;
            }
            writer.WriteLine("STREAM " + id);
            string reply = reader.ReadLine();
            Console.WriteLine("stream " + args[1] + ": " + reply);
            if (reply != "OK") return 1;
            reader.ReadLine(); // holds the stream until the seat or this process ends it
            return 0;
        }
    }
}
