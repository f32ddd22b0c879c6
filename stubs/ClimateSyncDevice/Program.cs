// Stand-in for the ClimateSync HVAC zone controller, used to run the ClimateSync Config Tool here
// without the real device. It is NOT the device's firmware: it only answers the ASCII line protocol
// the tool speaks (see shared/device-protocol.md), from a small device state kept in memory.
//
// Usage: mono ClimateSyncDevice.exe [--port N]   (TCP on 0.0.0.0, port 10102 by default)

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ClimateSyncDevice
{
    internal sealed class ZoneState
    {
        public bool On;
        public int Mode;   // MODE values: 0 Cool, 1 Heat, 2 Auto, 3 Dry, 4 HAUX, 5 Fan, 6 HH
        public int Fan;    // FS values: 0 Low, 1 Medium, 2 High, 3 Auto, 4 Top, 5 Very Low
        public decimal Setpoint, Room, Floor, Rc, Ac;
        public string Error = "----";
    }

    /// <summary>The one device state, shared by all connections; every access holds <see cref="Gate"/>.</summary>
    internal sealed class Device
    {
        public const string Firmware = "0.1.80.11(T)";
        public const string Mac = "F0:2A:2B:00:00:01";
        public const int SlaveId = 1;

        private static readonly string[] DefaultZoneNames =
            { "Lounge", "Kitchen", "Master Bed", "Bedroom 2", "Bathroom", "Office", "Hallway", "Playroom" };

        // Zone parameters (register = zone * 100 + id) and their defaults; 39 and 40 default to the zone itself.
        private static readonly (int Id, int Value)[] ZoneDefaults =
        {
            (1, 1), (2, 1), (3, 0),                                  // DIP SWZ-1..3: in use, floor limit, WET UFH
            (10, 1), (11, 1), (12, 21), (13, 3), (14, 0),            // state after reset, lock
            (18, 1), (19, 10), (20, 3950), (22, 10), (23, 3950),     // app type, sensors R / B-value
            (26, 0), (27, 29), (28, 1), (35, 5), (36, 35), (38, 0),  // floor limit, setpoint range, temp source
            (41, 0), (42, 0), (44, 5), (45, 5), (47, 20), (48, 20), (49, 5),
            (51, 0), (52, 5), (53, 8), (54, 0), (55, 0), (56, 30), (57, 28),
        };

        // Common parameters (register = id): DIP/rotary switches, Modbus lines, network settings.
        private static readonly (int Id, int Value)[] CommonDefaults =
        {
            (12, 0), (13, 1), (14, 2), (15, 3), (16, 3), (17, 3),
            (19, 0), (21, 0), (24, 0), (26, 1), (27, 0), (28, 0), (37, 30), (40, 29), (41, 1),
            (70, 0), (71, 192), (72, 168), (73, 1), (74, 50),        // DHCP; IP 192.168.1.50
            (75, 192), (76, 168), (77, 1), (78, 1),                  // gateway 192.168.1.1
            (79, 255), (80, 255), (81, 255), (82, 0),                // subnet 255.255.255.0
        };

        private static readonly int[] DefaultModes = { 1, 0, 4, 6, 2, 5, 1, 0 };
        private static readonly int[] DefaultFans = { 3, 0, 1, 2, 4, 3, 1, 2 };
        private static readonly string[] FanWords = { "Low", "Medium", "High", "Auto", "Top", "Low" };

        public readonly object Gate = new object();
        private readonly SortedDictionary<int, int> registers = new SortedDictionary<int, int>();
        private readonly string[] zoneNames = new string[9];
        private readonly ZoneState[] zones = new ZoneState[9];
        public string Name = "";

        public Device() => RestoreDefaults();

        public void RestoreDefaults()
        {
            registers.Clear();
            foreach (var (id, value) in CommonDefaults) registers[id] = value;
            for (int z = 1; z <= 8; z++)
            {
                foreach (var (id, value) in ZoneDefaults) registers[z * 100 + id] = value;
                registers[z * 100 + 39] = z;   // floor limit sensor to follow
                registers[z * 100 + 40] = z;   // room sensor to follow
                zoneNames[z] = DefaultZoneNames[z - 1];
                // Each column has its own decimal (.0 .6 .2 .4 .8) and each zone its own whole part,
                // so a value shown in the wrong column or zone is easy to spot.
                zones[z] = new ZoneState
                {
                    On = z != 4 && z != 8,
                    Mode = DefaultModes[z - 1],
                    Fan = DefaultFans[z - 1],
                    Setpoint = 19.0m + z,
                    Room = 17.6m + z,
                    Floor = 23.2m + z,
                    Rc = 18.4m + z,
                    Ac = 16.8m + z,
                    Error = z == 7 ? "1004" : "----",
                };
            }
            Name = "Bench";
        }

        public string Banner() =>
            $"Fw. : {Firmware}\r\n" + Info() + "Done\r\n";

        public string Info() =>
            $"MAC : {Mac}\r\nModbus Slave ID: {SlaveId}\r\nClimateSync name: {Name}\r\n";

        /// <summary>Runs one command line; returns the reply text (CRLF-terminated lines) or null for none.</summary>
        public string? Execute(string cmd, out bool reboot)
        {
            reboot = false;
            var lower = cmd.ToLowerInvariant();
            // The only case-sensitive pair: "L" lists all registers, "l" (sent after a reboot) answers nothing.
            if (cmd == "L") return ListRegisters();
            if (cmd == "l") return null;
            switch (lower)
            {
                case "i": return Info();
                case "namel": return NameList();
                case "ls": return StatusList();
                case "b": reboot = true; return null;
                case "default": RestoreDefaults(); return null;
            }

            Match m;
            if ((m = Regex.Match(lower, @"^r[sd]\s*(\d+)$")).Success)
            {
                int addr = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                return registers.TryGetValue(addr, out var v) ? $"{addr}={v}\r\n" : "ERR\r\n";
            }
            if ((m = Regex.Match(lower, @"^w[sd]\s*(\d+)\s*,\s*(-?\d+)$")).Success)
            {
                int addr = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (!registers.ContainsKey(addr) || !int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    return "ERR\r\n";
                registers[addr] = value;
                return "OK\r\n";
            }
            if ((m = Regex.Match(cmd, @"^name\s*(\d+)\s*,(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                int target = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (target > 8) return "ERR\r\n";
                var text = m.Groups[2].Value.Trim();
                if (text.Length > 20) text = text.Substring(0, 20);
                if (target == 0) Name = text; else zoneNames[target] = text;
                return "Name Saved\r\n";
            }
            if ((m = Regex.Match(lower, @"^(on|off)\s*([1-8])$")).Success)
            {
                zones[int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)].On = m.Groups[1].Value == "on";
                return null;
            }
            if ((m = Regex.Match(lower, @"^(mode|fs|st)\s*([1-8])\s*,\s*(-?\d+(?:\.\d+)?)$")).Success)
                return SetZone(m.Groups[1].Value, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    decimal.Parse(m.Groups[3].Value, NumberStyles.Number, CultureInfo.InvariantCulture));

            return "ERR\r\n";
        }

        private string? SetZone(string what, int zone, decimal value)
        {
            var state = zones[zone];
            bool whole = value == decimal.Truncate(value);
            switch (what)
            {
                case "mode" when whole && value >= 0 && value <= 6: state.Mode = (int)value; return null;
                case "fs" when whole && value >= 0 && value <= 5: state.Fan = (int)value; return null;
                case "st" when value >= 1 && value <= 85: state.Setpoint = value; return null;
                default: return "ERR\r\n";
            }
        }

        private string ListRegisters()
        {
            var sb = new StringBuilder();
            foreach (var kv in registers) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            return sb.Append("OK\r\n").ToString();
        }

        private string NameList()
        {
            var sb = new StringBuilder().Append("ClimateSync name: ").Append(Name).Append("\r\n");
            for (int z = 1; z <= 8; z++) sb.Append($"Zone {z} name: {zoneNames[z]}\r\n");
            return sb.ToString();
        }

        private string StatusList()
        {
            var sb = new StringBuilder("Zone Status Relay Mode Fan SetPt Room Floor RC AC Error\r\n");
            for (int z = 1; z <= 8; z++)
            {
                var s = zones[z];
                // The zone relay calls for heat (or cooling, in Cool) while the room is off the setpoint.
                bool relay = s.On && s.Mode != 5 && (s.Mode == 0 ? s.Room > s.Setpoint : s.Room < s.Setpoint);
                sb.Append($"Zone{z} {OnOff(s.On)} {OnOff(relay)} {ModeWord(s.Mode)} {FanWords[s.Fan]} ")
                  .Append($"{FormatCelsius(s.Setpoint)} {FormatCelsius(s.Room)} {FormatCelsius(s.Floor)} {FormatCelsius(s.Rc)} {FormatCelsius(s.Ac)} {s.Error}\r\n");
            }
            return sb.ToString();
        }

        private static string OnOff(bool on) => on ? "ON" : "OFF";

        private static string FormatCelsius(decimal celsius) => celsius.ToString("0.0", CultureInfo.InvariantCulture) + "C";

        // Words the tool's FindModeIndex knows; Dry (3) is shown as Auto.
        private static string ModeWord(int mode) => mode switch
        {
            0 => "Cool",
            1 => "Heat",
            4 => "HAUX",
            5 => "Fan",
            6 => "HH",
            _ => "Auto",
        };
    }

    /// <summary>One TCP connection: banner ~1.5 s after accept, then one reply per command line.</summary>
    internal sealed class Connection
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Device device;
        private readonly object writeGate = new object();
        private readonly string peer;
        private bool closed;

        public Connection(TcpClient client, Device device)
        {
            this.client = client;
            this.device = device;
            client.NoDelay = true;
            stream = client.GetStream();
            peer = client.Client.RemoteEndPoint?.ToString() ?? "?";
        }

        public void Run()
        {
            Console.WriteLine($"[{peer}] connected");
            Task.Delay(1500).ContinueWith(_ =>
            {
                string banner;
                lock (device.Gate) banner = device.Banner();
                Send(banner);
            });

            var line = new StringBuilder();
            var buffer = new byte[1024];
            try
            {
                int n;
                while (!closed && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n && !closed; i++)
                    {
                        char c = (char)buffer[i];
                        if (c != '\r' && c != '\n') { line.Append(c); continue; }
                        var cmd = line.ToString().Trim();
                        line.Clear();
                        if (cmd.Length > 0) Handle(cmd);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            Close();
            Console.WriteLine($"[{peer}] disconnected");
        }

        private void Handle(string cmd)
        {
            string? reply;
            bool reboot;
            lock (device.Gate) reply = device.Execute(cmd, out reboot);
            Console.WriteLine($"[{peer}] > {cmd}" + (reply == null ? "" : $"  ({reply.Split('\n').Length - 1} line(s))"));
            if (reply != null) Send(reply);
            if (reboot)
            {
                Console.WriteLine($"[{peer}] reboot: closing the connection");
                Thread.Sleep(300);
                Close();
            }
        }

        private void Send(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            lock (writeGate)
            {
                if (closed) return;
                try { stream.Write(bytes, 0, bytes.Length); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        private void Close()
        {
            lock (writeGate)
            {
                if (closed) return;
                closed = true;
                try { client.Close(); } catch (SocketException) { }
            }
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 10102;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length &&
                    int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) && p > 0 && p < 65536)
                {
                    port = p;
                    continue;
                }
                Console.Error.WriteLine("usage: ClimateSyncDevice.exe [--port N]");
                return 2;
            }

            var device = new Device();
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine($"ClimateSync stand-in listening on 0.0.0.0:{port} (MAC {Device.Mac}, name {device.Name})");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var connection = new Connection(client, device);
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }
    }
}
