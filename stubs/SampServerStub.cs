// A plain stand-in for the game server, for the tests: it is no game server. It listens on
// 127.0.0.1 and answers the info ('i'), rules ('r') and players ('d') queries with what its
// caller gives it, after AnswerDelay milliseconds. BinaryWriter prefixes a string with its
// length as one byte while that is under 128, which the short texts of the tests are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    class SampServerStub : IDisposable
    {
        private readonly UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public string HostName = "", GameMode = "", Language = "";
        public bool Password;
        public ushort MaxPlayers;
        public int AnswerDelay;
        public List<(byte Id, string Name, int Score, int Ping)> Players = new List<(byte, string, int, int)>();
        public Dictionary<string, string> Rules = new Dictionary<string, string>();

        public SampServerStub()
        {
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)udpClient.Client.LocalEndPoint).Port;

        public void Dispose() => udpClient.Dispose();

        private async Task Serve()
        {
            while (true)
            {
                UdpReceiveResult query;
                try { query = await udpClient.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }

                var answer = new MemoryStream();
                var writer = new BinaryWriter(answer, Encoding.Default);
                writer.Write(query.Buffer, 0, 11);
                switch ((char)query.Buffer[10])
                {
                    case 'i':
                        writer.Write(Password);
                        writer.Write((ushort)Players.Count);
                        writer.Write(MaxPlayers);
                        foreach (var text in new[] { HostName, GameMode, Language })
                        {
                            writer.Write(Encoding.Default.GetByteCount(text));
                            writer.Write(text.ToCharArray());
                        }
                        break;
                    case 'r':
                        writer.Write((ushort)Rules.Count);
                        foreach (var rule in Rules)
                        {
                            writer.Write(rule.Key);
                            writer.Write(rule.Value);
                        }
                        break;
                    case 'd':
                        writer.Write((ushort)Players.Count);
                        foreach (var player in Players)
                        {
                            writer.Write(player.Id);
                            writer.Write(player.Name);
                            writer.Write(player.Score);
                            writer.Write(player.Ping);
                        }
                        break;
                    default:
                        continue;
                }
                await Task.Delay(AnswerDelay);
                await udpClient.SendAsync(answer.ToArray(), (int)answer.Length, query.RemoteEndPoint);
            }
        }
    }
}
