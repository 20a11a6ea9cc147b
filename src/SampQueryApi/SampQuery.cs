/*
 * Queries a game server over UDP for its info, rules and player list, and maps the binary answers
 * onto three plain data classes. Each public method sends one request through SendQueryAsync with
 * its own opcode letter, then reads the reply fields with a BinaryReader in the fixed order the
 * server writes them. Every call uses a new UdpClient, so calls share only the address and port
 * parsed by the constructor. Malformed replies surface as exceptions from the reader or the
 * parsers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SampQueryApi
{
    class SampServerInfoData
    {
        public string HostName { get; set; }
        public string GameMode { get; set; }
        public string Language { get; set; }
        public ushort Players { get; set; }
        public ushort MaxPlayers { get; set; }
        public bool Password { get; set; }
        public int ServerPing { get; set; }
    }

    class SampServerRulesData
    {
        public bool Lagcomp { get; set; }
        public string MapName { get; set; }
        public string Version { get; set; }
        public string SAMPCAC_Version { get; set; }
        public sbyte Weather { get; set; }
        /// <summary>
        /// This value is kept when the server's rules contain no gravity entry.
        /// </summary>
        public decimal Gravity { get; set; } = 0.008000m;
        public Uri Weburl { get; set; }
        public DateTime WorldTime { get; set; }
    }

    class SampServerPlayerData
    {
        public byte PlayerId { get; set; }
        public string PlayerName { get; set; }
        public int PlayerScore { get; set; }
        public int PlayerPing { get; set; }
    }

    /// <summary>
    /// Asks a game server over UDP for its info, rules and players. A server that does not answer
    /// within Timeout makes each call throw.
    /// </summary>
    class SampQuery
    {
        /// <summary>
        /// Milliseconds to wait for one reply.
        /// </summary>
        private const int Timeout = 3000;
        private readonly IPAddress serverIp;
        private readonly ushort serverPort;

        public SampQuery(string ip, ushort port)
        {
            // IPAddress.Parse throws on a malformed address, so a bad ip fails at construction
            // rather than at query time.
            serverIp = IPAddress.Parse(ip);
            serverPort = port;
        }

        public async Task<SampServerInfoData> GetServerInfoAsync()
        {
            // The ping covers building, sending and receiving the request.
            var stopwatch = Stopwatch.StartNew();
            var reader = await SendQueryAsync('i');
            var info = new SampServerInfoData
            {
                ServerPing = (int)stopwatch.ElapsedMilliseconds,
                Password = reader.ReadByte() != 0,
                Players = reader.ReadUInt16(),
                MaxPlayers = reader.ReadUInt16()
            };
            // Info strings carry 4-byte length prefixes, unlike the 1-byte prefixes in rules and
            // player replies.
            info.HostName = ReadString(reader, reader.ReadInt32());
            info.GameMode = ReadString(reader, reader.ReadInt32());
            info.Language = ReadString(reader, reader.ReadInt32());
            return info;
        }

        public async Task<SampServerRulesData> GetServerRulesAsync()
        {
            var reader = await SendQueryAsync('r');
            var rules = new SampServerRulesData();
            // A 2-byte count precedes the name/value pairs.
            for (int count = reader.ReadUInt16(); count > 0; count--)
            {
                string name = ReadString(reader, reader.ReadByte());
                string value = ReadString(reader, reader.ReadByte());
                // Unknown rule names are read and then dropped.
                switch (name)
                {
                    case "lagcomp": rules.Lagcomp = value == "On"; break;
                    case "mapname": rules.MapName = value; break;
                    case "version": rules.Version = value; break;
                    case "sampcac_version": rules.SAMPCAC_Version = value; break;
                    // Parsing throws for a weather value outside -128..127, which aborts the whole
                    // call.
                    case "weather": rules.Weather = sbyte.Parse(value, CultureInfo.InvariantCulture); break;
                    case "gravity": rules.Gravity = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                    case "weburl": rules.Weburl = new UriBuilder(value).Uri; break;
                    // Only the time is given, so the date part comes from the current day.
                    case "worldtime": rules.WorldTime = DateTime.ParseExact(value, "HH:mm", CultureInfo.InvariantCulture); break;
                }
            }
            return rules;
        }

        public async Task<List<SampServerPlayerData>> GetServerPlayersAsync()
        {
            var reader = await SendQueryAsync('d');
            var players = new List<SampServerPlayerData>();
            for (int count = reader.ReadUInt16(); count > 0; count--)
            {
                players.Add(new SampServerPlayerData
                {
                    PlayerId = reader.ReadByte(),
                    PlayerName = ReadString(reader, reader.ReadByte()),
                    PlayerScore = reader.ReadInt32(),
                    PlayerPing = reader.ReadInt32()
                });
            }
            return players;
        }

        /// <summary>
        /// Sends "SAMP", the server's address and port and the opcode, and returns a reader placed
        /// past the 11 bytes that the answer repeats.
        /// </summary>
        private async Task<BinaryReader> SendQueryAsync(char opcode)
        {
            var packet = new List<byte>(Encoding.ASCII.GetBytes("SAMP"));
            packet.AddRange(serverIp.GetAddressBytes());
            // The port goes low byte first: 7777 (0x1E61) becomes 0x61, then 0x1E.
            packet.Add((byte)serverPort);
            packet.Add((byte)(serverPort >> 8));
            packet.Add((byte)opcode);

            using (var udpClient = new UdpClient(serverIp.AddressFamily))
            {
                udpClient.Connect(serverIp, serverPort);
                await udpClient.SendAsync(packet.ToArray(), packet.Count);
                var receive = udpClient.ReceiveAsync();
                // If the delay finishes first, the client is disposed on leaving the using block
                // and the call throws.
                if (await Task.WhenAny(receive, Task.Delay(Timeout)) != receive)
                {
                    throw new TimeoutException("Serveris " + serverIp + ":" + serverPort + " neatbildēja.");
                }
                var reader = new BinaryReader(new MemoryStream((await receive).Buffer));
                // Skips exactly as many bytes as were sent, which is 11 for an IPv4 address.
                reader.ReadBytes(packet.Count);
                return reader;
            }
        }

        private static string ReadString(BinaryReader reader, int length)
        {
            // Decoded with the system's default code page, so non-ASCII names depend on the
            // machine's settings.
            return Encoding.Default.GetString(reader.ReadBytes(length));
        }
    }
}
