using System;
using System.Net.Sockets;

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
        /// Defaults to 0.008 when nothing is assigned; decimal holds that figure exactly rather
        /// than as a binary approximation.
        /// </summary>
        public decimal Gravity { get; set; } = 0.008000m;
        public Uri Weburl { get; set; }
        public DateTime WorldTime { get; set; }
    }

    class SampServerPlayerData
    {
        /// <summary>
        /// A byte, so ids are limited to 0–255.
        /// </summary>
        public byte PlayerId { get; set; }
        public string PlayerName { get; set; }
        public int PlayerScore { get; set; }
        public int PlayerPing { get; set; }
    }
}
