/*
 * Tests SampQuery against a local SampServerStub on a loopback port the system picks. The first
 * test checks that info, rules and players arrive as typed values, including a negative score and
 * weather, decimal gravity, a web address in normalized form and a ping bounded by the stub's
 * delay. The second checks the values used when most rules are absent, and that each query throws
 * when nothing answers.
 */
using SampQueryApi;
using Stubs;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class SampQueryTests
{
    [Fact]
    public async Task ReadsInfoRulesAndPlayers()
    {
        using (var server = new SampServerStub
        {
            HostName = "Velvalor RP", GameMode = "Roleplay", Language = "Latviešu", Password = true, MaxPlayers = 100, AnswerDelay = 50,
            Players = { (0, "Janis", 12, 40), (7, "Liga", -3, 65) },
            Rules = { ["lagcomp"] = "Off", ["mapname"] = "San Andreas", ["version"] = "0.3.7-R2", ["sampcac_version"] = "0.10.0",
                ["weather"] = "-5", ["gravity"] = "0.01", ["weburl"] = "http://velvalor.lv", ["worldtime"] = "21:45" },
        })
        {
            // The system-chosen port is below 65536, so the cast to ushort keeps it.
            var query = new SampQuery("127.0.0.1", (ushort)server.Port);

            var info = await query.GetServerInfoAsync();
            Assert.Equal(("Velvalor RP", "Roleplay", "Latviešu", true, 2, 100), (info.HostName, info.GameMode, info.Language, info.Password, (int)info.Players, (int)info.MaxPlayers));
            // The stub waits AnswerDelay, 50 ms, before answering, so the lower bound of 45 leaves
            // 5 ms for timer rounding.
            Assert.InRange(info.ServerPing, 45, 3000);

            var rules = await query.GetServerRulesAsync();
            // Weburl is compared through ToString, which gives the address with a trailing slash
            // after the host.
            Assert.Equal((false, "San Andreas", "0.3.7-R2", "0.10.0", (sbyte)-5, 0.01m, "http://velvalor.lv/", "21:45"),
                (rules.Lagcomp, rules.MapName, rules.Version, rules.SAMPCAC_Version, rules.Weather, rules.Gravity, rules.Weburl.ToString(), rules.WorldTime.ToString("HH:mm")));

            var players = await query.GetServerPlayersAsync();
            Assert.Equal(new[] { "0 Janis 12 40", "7 Liga -3 65" },
                players.ConvertAll(p => p.PlayerId + " " + p.PlayerName + " " + p.PlayerScore + " " + p.PlayerPing));
        }
    }

    [Fact]
    public async Task ReadsBareRulesAndThrowsWithoutServer()
    {
        using (var server = new SampServerStub { Rules = { ["lagcomp"] = "On", ["weburl"] = "www.velvalor.lv" } })
        {
            var rules = await new SampQuery("127.0.0.1", (ushort)server.Port).GetServerRulesAsync();
            // With only two rules sent, gravity falls back to 0.008, SAMPCAC_Version stays null,
            // and a web address with no scheme gets http added.
            Assert.Equal((true, 0.008m, null, "http://www.velvalor.lv/"), (rules.Lagcomp, rules.Gravity, rules.SAMPCAC_Version, rules.Weburl.ToString()));
        }

        int port;
        // Binding port 0 and disposing at once leaves a loopback port with no listener, so queries
        // sent there get no answer.
        using (var free = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)free.Client.LocalEndPoint).Port;
        var query = new SampQuery("127.0.0.1", (ushort)port);
        // Any exception type passes, whether the query times out or the socket reports an error.
        await Assert.ThrowsAnyAsync<Exception>(query.GetServerInfoAsync);
        await Assert.ThrowsAnyAsync<Exception>(query.GetServerRulesAsync);
        await Assert.ThrowsAnyAsync<Exception>(query.GetServerPlayersAsync);
    }
}
