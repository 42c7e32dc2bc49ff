// Does the host's part: creates the client, assigns every handler, carries its TCP link to the
// device (OnTx out, parseData in) and calls its public methods from typed commands.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Yamaha_Dme7_V._1._0._0;

namespace Example
{
    /// <summary>
    /// Commands are read from the console and sent to the client. Each line the device sends back
    /// reaches parseData on a background thread. Both paths take the same lock.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shown whenever run returns false: an unknown verb, the wrong number of numbers, or a
        /// word that is not a ushort. "quit" never reaches run, because the read loop stops on it
        /// first.
        /// </summary>
        const string USAGE = "usage: connect | disconnect | set <index> <value> | pollarray <e0> <e1> ... | poll"
            + " | autopoll <state> | paramset <id> | preset <n> | recall | quit";

        static void Main(string[] args)
        {
            // With no arguments the program connects to localhost on port 49280. A port that is
            // not a number makes int.Parse throw before anything connects.
            string host = args.Length > 0 ? args[0] : "localhost";
            int port = args.Length > 1 ? int.Parse(args[1]) : 49280;
            // This TcpClient constructor connects at once, so the program throws here if nothing
            // is listening.
            TcpClient socket = new TcpClient(host, port);
            StreamReader reader = new StreamReader(socket.GetStream());
            // AutoFlush sends each OnTx write to the socket at once instead of leaving it in the
            // writer's buffer.
            StreamWriter writer = new StreamWriter(socket.GetStream()) { AutoFlush = true };
            // The client is called one call at a time: typed commands and parseData share this lock.
            object sync = new object();

            Dme7Client client = new Dme7Client();
            client.OnError = msg => Console.WriteLine("error: " + msg);
            client.OnMessage = msg => Console.WriteLine("message: " + msg);
            client.OnConnect = () => Console.WriteLine("connected");
            client.OnDisconnect = () => Console.WriteLine("disconnected");
            client.OnValueChange = (index, value) => Console.WriteLine("value " + index + " = " + value);
            // OnTx can run on the client's own timer thread as well as under sync. The separate
            // writer lock keeps two messages from mixing on the stream.
            client.OnTx = msg =>
            {
                // Messages end in "\n" (the tests expect "tx: devstatus runmode\n"). Only the
                // console copy is trimmed; the socket gets the newline so the device can read
                // whole lines.
                Console.WriteLine("tx: " + msg.ToString().TrimEnd('\n'));
                // A lost link drops what goes out; the client's keepalive finds the loss.
                lock (writer)
                {
                    try { writer.Write(msg.ToString()); }
                    catch (IOException) { }
                }
            };
            client.OnBusy = () => Console.WriteLine("busy");
            client.OnIdle = () => Console.WriteLine("idle");
            client.OnPreset = preset => Console.WriteLine("preset " + preset);
            client.OnProtVersion = text => Console.WriteLine("protocol version: " + text);
            client.OnParamVersion = text => Console.WriteLine("parameter set version: " + text);
            client.OnSerialNmbr = text => Console.WriteLine("serial number: " + text);
            client.OnDeviceId = text => Console.WriteLine("device id: " + text);
            // As in the tests' Host, every handler is assigned before initialize is called.
            client.initialize();

            //----------------------------------------------------------------
            // Each received line goes to parseData
            //----------------------------------------------------------------
            new Thread(() =>
            {
                string line;
                // ReadLine strips the line ending and returns null once the device closes the
                // stream. That ends the thread, and IsBackground keeps it from holding the process
                // open after quit.
                while ((line = reader.ReadLine()) != null)
                {
                    lock (sync)
                        client.parseData(line);
                }
            }) { IsBackground = true }.Start();

            //----------------------------------------------------------------
            // One public call for each typed command
            //----------------------------------------------------------------
            string command;
            // Trim lets " quit " end the program. End of input (null) ends it too.
            while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
            {
                lock (sync)
                {
                    // RemoveEmptyEntries drops the empty words that repeated spaces would leave.
                    // For example, "set  3 1000" gives {"set","3","1000"}.
                    if (!run(client, command.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                        Console.WriteLine(USAGE);
                }
            }
            socket.Close();
        }

        static bool run(Dme7Client client, string[] words)
        {
            // An empty line fails here. Every word after the verb must parse as a ushort (0 to
            // 65535), so "set 3 70000" and "set 3 -1" both print the usage.
            if (words.Length == 0 || !words.Skip(1).All(word => ushort.TryParse(word, out _)))
                return false;
            ushort[] n = words.Skip(1).Select(ushort.Parse).ToArray();

            // The when guards check the argument count. For example, "set 3" gives n.Length 1 and
            // falls to default, while "pollarray 1 0 1" passes {1,0,1} to setPollArray.
            switch (words[0])
            {
                case "connect" when n.Length == 0: client.doConnect(); break;
                case "disconnect" when n.Length == 0: client.doDisconnect(); break;
                case "set" when n.Length == 2: client.setValue(n[0], n[1]); break;
                case "pollarray" when n.Length > 0: client.setPollArray(n); break;
                case "poll" when n.Length == 0: client.doPoll(); break;
                case "autopoll" when n.Length == 1: client.setAutoPoll(n[0]); break;
                case "paramset" when n.Length == 1: client.setParameterSet(n[0]); break;
                case "preset" when n.Length == 1: client.setNewPreset(n[0]); break;
                case "recall" when n.Length == 0: client.recallPreset(); break;
                default: return false;
            }
            return true;
        }
    }
}
