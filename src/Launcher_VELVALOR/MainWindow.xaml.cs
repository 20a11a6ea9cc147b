/*
 * Shows the game server's status and the state of the game files when the window loads.
 * Window_Loaded reads the server address and list addresses from the app settings, starts the
 * server query without awaiting it, awaits the file check so both run together, and awaits the
 * server query last. ShowServerStatus asks SampQuery for info, rules and players in turn and fills
 * two text blocks and a list. Any failure replaces the info text with a not-responding message and
 * logs the exception.
 */
using SampQueryApi;
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows;

namespace Launcher_VELVALOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var settings = ConfigurationManager.AppSettings;
            // ushort.Parse throws on a missing or out-of-range port, for example 70000, before
            // either job starts.
            var serverStatus = ShowServerStatus(settings["ServerIp"], ushort.Parse(settings["ServerPort"]));
            FilesStatusText.Text = await CheckGameFiles(settings["HashListUrl"], settings["WhiteListUrl"], settings["FilesUrl"]);
            // Awaited last so the task is observed; its text blocks may already be filled before
            // the file status appears.
            await serverStatus;
        }

        private async Task ShowServerStatus(string serverIp, ushort serverPort)
        {
            try
            {
                var query = new SampQuery(serverIp, serverPort);
                var info = await query.GetServerInfoAsync();
                var rules = await query.GetServerRulesAsync();
                ServerInfoText.Text = info.HostName + "\n"
                    + "Spēlētāji: " + info.Players + "/" + info.MaxPlayers + "   Ping: " + info.ServerPing + " ms\n"
                    + "Spēles režīms: " + info.GameMode + "   Valoda: " + info.Language + "   Parole: " + (info.Password ? "ir" : "nav");
                ServerRulesText.Text = "Lagcomp: " + (rules.Lagcomp ? "ieslēgts" : "izslēgts") + "   Karte: " + rules.MapName
                    + "   Versija: " + rules.Version + "   SAMPCAC: " + rules.SAMPCAC_Version + "\n"
                    + "Laikapstākļi: " + rules.Weather + "   Gravitācija: " + rules.Gravity + "   Laiks: " + rules.WorldTime.ToString("HH:mm")
                    + "   Mājaslapa: " + rules.Weburl;
                // Players are requested only after info and rules succeeded, so a failure in
                // either leaves the list empty.
                foreach (var player in await query.GetServerPlayersAsync())
                {
                    PlayersList.Items.Add(player.PlayerId + "   " + player.PlayerName + "   punkti: " + player.PlayerScore + "   ping: " + player.PlayerPing + " ms");
                }
            }
            catch (Exception ex)
            {
                // This also overwrites the info text when the info query succeeded but rules or
                // players failed.
                ServerInfoText.Text = "Serveris neatbild. Mēģiniet vēlāk.";
                LogsWriter("Kļūda atklāta ShowServerStatus. Kļūdas būtība: " + ex);
            }
        }
    }
}
