// Stand-in for the DSP device: a plain console program on the loopback address that answers the
// client's control lines from its own state. Lines typed on standard input go to the connected
// client as they are, to play the device's notifications.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DmeDevice
{
    class Program
    {
        static readonly Dictionary<string, string> identity = new Dictionary<string, string>
        {
            { "protocolver", "1.0" },
            { "paramsetver", "PROC:1.0.0" },
            { "serialno", "STANDIN0001" },
            { "deviceid", "DmeDevice" },
        };
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        static readonly Dictionary<string, string> presets = new Dictionary<string, string>();

        static readonly object sync = new object();
        static StreamWriter current;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 49280;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            new Thread(sendTyped) { IsBackground = true }.Start();

            //----------------------------------------------------------------
            // One client at a time; when it goes, wait for the next
            //----------------------------------------------------------------
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("client connected");
                    StreamReader reader = new StreamReader(client.GetStream());
                    lock (sync)
                        current = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine("rx: " + line);
                            lock (sync)
                                current.WriteLine(answer(line));
                        }
                    }
                    catch (IOException) { }
                    lock (sync)
                        current = null;
                    Console.WriteLine("client gone");
                }
            }
        }

        static void sendTyped()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (sync)
                    current?.WriteLine(line);
            }
        }

        //----------------------------------------------------------------
        // One answer for every line
        //----------------------------------------------------------------
        static string answer(string line)
        {
            string[] words = line.Split(' ');
            string value;
            switch (words[0])
            {
                case "devstatus" when line == "devstatus runmode":
                    return "OK devstatus runmode \"normal\"";
                case "scpmode" when words.Length == 3:
                    return "OK " + line;
                case "devinfo" when words.Length == 2 && identity.ContainsKey(words[1]):
                    return "OK " + line + " \"" + identity[words[1]] + "\"";
                case "setn" when words.Length == 5 && words[1].StartsWith("PROC:Remote/"):
                    values[words[1]] = words[4];
                    return "OK " + line;
                case "getn" when words.Length == 4 && words[1].StartsWith("PROC:Remote/"):
                    return "OK " + line + " " + (values.TryGetValue(words[1], out value) ? value : "0");
                case "ssrecall_ex" when words.Length == 3:
                    presets[words[1]] = words[2];
                    return "OK " + line;
                case "sscurrent_ex" when words.Length == 2:
                    return "OK " + line + " " + (presets.TryGetValue(words[1], out value) ? value : "1");
                default:
                    return "ERROR unknown command";
            }
        }
    }
}
