// Tests of DeathTracker's jobs (../shared/JOBS.md) and of the rules they rest on, each through the script as
// the host stand-in loads and drives it, with the stream-tracker stand-in server where a job talks to the web.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using ScriptHookVDotNet3;
using StreamTracker;
using Xunit;

// The tests change the working folder and share the host's static world: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeathTracker.Tests
{
    public sealed class DeathTrackerTests : IDisposable
    {
        private static readonly Vector3 Summit = new Vector3(501.393f, 5604.218f, 797.910f);
        private static readonly Vector3 Yard = new Vector3(1680f, 2513f, 46f);
        private static readonly Vector3 Airport = new Vector3(-1388.6f, -3111.61f, 15f);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "deathtracker-" + Guid.NewGuid().ToString("N"));
        private readonly string previousFolder = Environment.CurrentDirectory;
        // Nothing listens at this ServerUrl unless the test serves the stand-in there.
        private readonly string url = "http://localhost:" + FreePort();
        private string key = "Key:test-token";
        private Tracker server;

        public DeathTrackerTests()
        {
            Host.Reset();
            Directory.CreateDirectory(Path.Combine(folder, "scripts"));
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Host.Abort();
            server?.Stop();
            Environment.CurrentDirectory = previousFolder;
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Serve(int? timer = null)
        {
            server = new Tracker(url, timer, null, null);
            server.Start();
        }

        // Loads DeathTracker through the host, with the key and a config.txt that names this test's ServerUrl.
        private void Start(params string[] config)
        {
            File.WriteAllText("scripts/key.txt", key);
            File.WriteAllLines("scripts/config.txt", config.Concat(new[] { "ServerUrl=" + url }));
            Host.Load(new[] { typeof(GTAVScript.DeathTracker).Assembly });
        }

        private static Ped Ped => Game.Player.Character;
        private static string Screen => string.Join("\n", Host.Texts);
        private static bool Near(Vector3 place) => Ped.Position.DistanceTo(place) < 1f;
        private static bool Ticker(string part) { lock (Host.Tickers) return Host.Tickers.Any(t => t.Contains(part)); }
        private static string LastTicker { get { lock (Host.Tickers) return Host.Tickers.Last(); } }
        private bool Got(string part) { lock (server.Requests) return server.Requests.Any(r => r.Contains(part)); }
        private int Count(string part) { lock (server.Requests) return server.Requests.Count(r => r.Contains(part)); }

        private static void Press(params Keys[] keys)
        {
            foreach (var k in keys) Host.Key(k);
        }

        private static string Frame()
        {
            Host.Frame();
            return Screen;
        }

        // Runs frames until the condition holds or the seconds run out, and says whether it held.
        private static bool Until(Func<bool> condition, double seconds = 6)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do { Host.Frame(); Thread.Sleep(10); } while (!condition() && DateTime.UtcNow < end);
            return condition();
        }

        private static void Run(double seconds) => Until(() => false, seconds);

        [Fact]
        public void FirstStartWritesTheFilesAndAKeyMakesTheHudDraw()
        {
            Host.Load(new[] { typeof(GTAVScript.DeathTracker).Assembly });
            Assert.Equal("Key:", File.ReadAllText("scripts/key.txt"));
            Assert.Contains("ToggleDuoModeKey=F6", File.ReadAllText("scripts/config.txt"));
            Assert.True(Ticker("Dorvetor GTA Script - v1.0.7"));
            Assert.Equal("", Frame());

            Host.Abort();
            Host.Reset();
            Start();
            Assert.Contains("MORT: ~w~0", Frame());
        }

        [Fact]
        public void SettingsTakeEffectAndShiftRReloadsThem()
        {
            Start("ShowSpeed=false", "DeathsColor=Blue", "UseLocalMode=true", "LocalWinGoal=5", "WinLabel=KILLS",
                "WinPositiveColor=Purple", "AddWin1Key=D1", "ToggleDuoModeKey=F2");
            Press(Keys.D1, Keys.F6);
            string screen = Frame();
            Assert.DoesNotContain("VITESSE", screen);
            Assert.Contains("~b~MORT", screen);
            Assert.Contains("KILLS : ~p~1/5", screen);
            Assert.False(Ticker("Mode : "));
            Press(Keys.F2);
            Assert.Equal("Mode : ~p~DUO (Double Affichage)", LastTicker);

            File.WriteAllText("scripts/config.txt", "ShowSpeed=true\nServerUrl=" + url);
            Press(Keys.R | Keys.Shift);
            Assert.Equal("~g~Configuration rechargée (Hotkeys) !", LastTicker);
            Assert.Contains("VITESSE", Frame());
        }

        [Fact]
        public void UpdateCheckSendsTheVersionAndShowsNothingWithoutANewerOne()
        {
            Serve();
            Start();
            Assert.True(Until(() => Got("GET /api/check-update?version=1.0.7")));
            Run(0.5);
            // A dialog shown here would fail without a display, and so be logged.
            Assert.False(File.Exists("scripts/dorvetor_logs.txt"));
        }

        [Fact]
        public void EachDeathIsCountedOncePostedAndLogged()
        {
            Serve();
            Start();
            for (int death = 1; death <= 2; death++)
            {
                Ped.Health = 0;
                Assert.True(Until(() => Got("POST /update-death {\"token\":\"test-token\",\"deathCount\":" + death + "}")));
                Run(0.2);
                Ped.Health = 200;
                Host.Frame();
            }
            Assert.Contains("~r~MORT: ~w~2", Screen);
            Assert.Equal(2, Count("POST /api/log-zone {\"token\":\"test-token\",\"message\":\"mort\"}"));
        }

        [Fact]
        public void MovingPostsThePlayerStatus()
        {
            Serve();
            Start();
            Ped.Health = 100;
            Ped.CurrentVehicle = new Vehicle();
            Ped.Velocity = new Vector3(25, 0, 0);
            Ped.Position = new Vector3(10, 0, 0);
            Assert.True(Until(() => Got("POST /api/player-status")));
            Assert.True(Got("{\"token\":\"test-token\",\"x\":10.0,\"y\":0.0,\"z\":0.0,\"healthPercent\":50.0,\"distanceToChiliadKm\":5.68," +
                "\"mode\":\"voiture\",\"wanted\":0,\"speed\":90,\"prisonTime\":0,\"isInPrison\":false,\"isLocalMode\":false}"));
        }

        [Fact]
        public void StatusIsPostedOnlyAfterAMoveOverATenthOfAMetreAndAtMostEveryHalfSecond()
        {
            Serve();
            Start();
            Ped.Position = new Vector3(0.09f, 0, 0);
            Run(0.8);
            Assert.False(Got("player-status"));

            var end = DateTime.UtcNow.AddSeconds(1.2);
            for (int step = 1; DateTime.UtcNow < end; step++)
            {
                Ped.Position = new Vector3(step, 0, 0);
                Host.Frame();
                Thread.Sleep(20);
            }
            Run(0.3);
            Assert.InRange(Count("player-status"), 2, 3);
        }

        [Fact]
        public void AnExpiredKeyIgnoresEveryKey()
        {
            Serve();
            Start();
            Assert.True(Until(() => Got("GET /api/clientData?token=test-token")));
            Run(1);
            Press(Keys.F7, Keys.F5);
            Assert.False(Ticker("Prison"));
            Assert.DoesNotContain("DORVETOR ADMIN", Frame());
        }

        [Fact]
        public void StayingOnTheSummitGivesTheMultipliedWinAndTeleportsToTheAirport()
        {
            Start("UseLocalMode=true");
            // The admin menu's row "Temps Zone" brought from 12 s down to 2 s.
            Press(Keys.F5);
            for (int i = 0; i < 13; i++) Press(Keys.Down);
            for (int i = 0; i < 10; i++) Press(Keys.Left);
            Press(Keys.F5, Keys.F11);
            Ped.Position = Summit;
            Assert.True(Until(() => Screen.Contains("RESTER AU SOMMET")));
            Assert.True(Ticker("~y~Zone Chiliad: TP et WIN dans 2s"));
            Assert.True(Until(() => Screen.Contains("~g~VICTOIRE ! ~w~(+2)")));
            Assert.Contains("WIN : ~g~2/30", Screen);
            Assert.True(Until(() => Near(Airport)));
        }

        [Fact]
        public void SummitCountdownArmsAfterOneSecondAndLeavingCancelsIt()
        {
            Start("UseLocalMode=true");
            Ped.Position = Summit;
            Run(0.6);
            Assert.False(Ticker("Zone Chiliad"));
            Assert.True(Until(() => Screen.Contains("RESTER AU SOMMET")));
            Assert.True(Ticker("TP et WIN dans 12s"));
            Ped.Position = Summit + new Vector3(10.5f, 0, 0);
            Assert.DoesNotContain("RESTER AU SOMMET", Frame());
        }

        [Fact]
        public void PrisonStartsExtendsShortensPullsBackAndReleasesToTheSavedPosition()
        {
            Start("AdjustSeconds=2");
            var start = new Vector3(100, 100, 10);
            Ped.Position = start;
            Press(Keys.F7);
            Assert.True(Near(Yard) && Ped.IsInvincible);
            Assert.Contains("SET_POLICE_IGNORE_PLAYER GTA.Player True", Host.Natives);
            Press(Keys.F7, Keys.F8);
            Assert.True(Ticker("~b~Prison: +2s ajouté") && Ticker("~r~Prison: -2s retiré"));
            string screen = Frame();
            Assert.Contains("~r~PRISON: ~w~1s", screen);
            Assert.DoesNotContain("DORVETOR ADMIN", screen);

            Ped.Position = start;
            Host.Frame();
            Assert.True(Near(Yard));
            Assert.Equal("~r~Évasion bloquée. Retour à la cour.", LastTicker);
            Assert.True(Until(() => Ticker("Libération")));
            Assert.True(Until(() => Near(start)));
            Assert.False(Ped.IsInvincible);
        }

        [Fact]
        public void ServerTimerInTheYardArmsASentenceThatEndsAtTheAirport()
        {
            Serve(3);
            Start();
            Ped.Position = Yard;
            Assert.True(Until(() => Screen.Contains("PRISON:")));
            Assert.True(Until(() => Near(Airport)));
        }

        [Fact]
        public void DanceLeavesTheVehicleStacksItsTimeAndEnds()
        {
            Start("DanceDuration=1");
            Ped.CurrentVehicle = new Vehicle();
            Press(Keys.F9, Keys.F9);
            Assert.False(Ped.IsInVehicle());
            Assert.True(Ticker("~p~C'est l'heure de danser ! +1s"));
            Host.Frame();
            Assert.Contains("~p~DANSE: ~w~1s", Frame());
            Assert.Equal("anim@mp_player_intcelebrationmale@uncle_disco/uncle_disco", Ped.Animation);
            Assert.True(Host.ControlsDisabled);
            Assert.True(Until(() => Ticker("~g~Fin de la danse")));
            Assert.Null(Ped.Animation);
        }

        [Fact]
        public void TeleportWaitsWhilePausedThenLogsAndClearsThePoliceTheTickAfter()
        {
            Serve(1);
            Start();
            Game.IsPaused = true;
            Ped.Position = Summit;
            // The server's timer arms the teleport on a tick, not on the thread that read it.
            Assert.True(Until(() => Count("clientData") == 2));
            Thread.Sleep(500);
            Assert.False(Ticker("Timer synchronisé"));
            Assert.True(Until(() => Ticker("~r~Temps écoulé ! Téléportation...")));
            Assert.True(Ticker("~y~Timer synchronisé : TP dans 1s"));
            Assert.True(Got("POST /api/log-zone {\"token\":\"test-token\",\"message\":\"entré\"}"));
            Run(0.3);
            Assert.True(Near(Summit));

            Game.IsPaused = false;
            Assert.True(Until(() => Near(Airport)));
            Assert.DoesNotContain(Host.Natives, n => n.StartsWith("SET_POLICE_IGNORE_PLAYER"));
            Host.Frame();
            Assert.Contains("SET_POLICE_IGNORE_PLAYER GTA.Player True", Host.Natives);
            Assert.True(Until(() => Got("POST /api/log-teleport {\"token\":\"test-token\",\"message\":\"teleport\"}")));
        }

        [Fact]
        public void SoloHudShowsSpeedSummitAndDeathsAndHidesWhatIsToggledOff()
        {
            Start();
            Ped.Velocity = new Vector3(25, 0, 0);
            Assert.Equal("0.8 ~y~VITESSE: ~w~90 KM/H\n~b~MONT CHILLIAD: ~w~5683m\n~r~MORT: ~w~0", Frame());
            Press(Keys.F5, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Right, Keys.F5);
            Assert.Equal("0.8 ~b~MONT CHILLIAD: ~w~5683m\n~r~MORT: ~w~0", Frame());
        }

        [Fact]
        public void LocalWinCounterCountsAndF12GivesTheWinAndTeleports()
        {
            Start();
            Press(Keys.F10, Keys.O, Keys.U, Keys.U);
            Assert.True(Ticker("Mode switch: ~g~LOCAL"));
            Assert.Contains("1.2 ~w~WIN : ~g~12/30", Frame());
            Press(Keys.F12);
            Assert.True(Until(() => Near(Airport)));
            Assert.Contains("WIN : ~g~13/30", Screen);
        }

        [Fact]
        public void WinCounterShowsTheSurplusPastTheGoalColoursBySignAndKeepsTheGoalAtLeastOne()
        {
            Start("UseLocalMode=true", "WinPositiveColor=Purple");
            Assert.Contains("WIN : ~w~0/30", Frame());
            Press(Keys.O, Keys.O, Keys.O, Keys.I);
            Assert.Contains("WIN : ~p~30(+5)/30", Frame());
            Press(Keys.L, Keys.L, Keys.L, Keys.L, Keys.K, Keys.J);
            Assert.Contains("WIN : ~r~-11/30", Frame());
            Press(Keys.Oemcomma, Keys.Oemcomma, Keys.Oemcomma, Keys.Oemcomma);
            Assert.Equal("~o~Objectif réduit : 1 Wins", LastTicker);
            Press(Keys.M, Keys.N);
            Assert.Contains("WIN : ~w~0/11", Frame());
        }

        [Fact]
        public void BonusStacksMultipliesKeyWinsAndStepsDownToItsEnd()
        {
            Start("UseLocalMode=true");
            Press(Keys.F11, Keys.F11);
            Assert.True(Ticker("~y~Bonus X2: +30s") && Ticker("~y~Bonus X4: +30s"));
            string screen = Frame();
            Assert.Contains("MULTIPLICATEUR\n0.25 TEMPS RESTANT\n0.6 X4\n0.6 00:59", screen);
            Press(Keys.I, Keys.J);
            Assert.True(Ticker("~g~Win +20 (X4)"));
            Assert.Contains("WIN : ~g~19/30", Frame());
            Press(Keys.B);
            Assert.Equal("~o~Bonus Réduit: -30s (X2, Total: 29s)", LastTicker);
            Press(Keys.B);
            Assert.Equal("~s~Bonus Terminé", LastTicker);
            Press(Keys.U);
            Assert.Equal("~g~Win +1", LastTicker);
        }

        [Fact]
        public void LapsedBonusGivesSingleWinsAndRestartsAtOneStep()
        {
            Start("UseLocalMode=true", "BonusDurationSeconds=1");
            Press(Keys.F11, Keys.F11);
            Assert.Contains("X4", Frame());
            Assert.True(Until(() => !Screen.Contains("MULTIPLICATEUR")));
            Press(Keys.U);
            Assert.Equal("~g~Win +1", LastTicker);
            Press(Keys.F11);
            Assert.StartsWith("~y~Bonus X2: +1s", LastTicker);
        }

        [Fact]
        public void DuoDrawsBothCountersWithTheActiveOneLarge()
        {
            Start("UseLocalMode=true", "WinLabel2=J2", "LocalWinGoal2=10");
            Press(Keys.U, Keys.F6, Keys.F3, Keys.U, Keys.U);
            Assert.True(Ticker("Mode : ~p~DUO (Double Affichage)") && Ticker("Joueur actif : ~y~WIN 2"));
            Frame();
            Assert.Contains("1.2 ~w~J2 : ~b~2/10", Host.Texts);
            Assert.Contains("0.6 ~w~WIN : ~g~1/30", Host.Texts);
        }

        [Fact]
        public void AdminMenuDrawsItsRowsAndTakesATypedWinCount()
        {
            Start("UseLocalMode=true");
            Press(Keys.F5, Keys.Down, Keys.Down);
            Host.Lines.Add("7");
            Press(Keys.Return);
            Frame();
            Assert.Contains("0.7 DORVETOR ADMIN", Host.Texts);
            Assert.Equal(18 + 16, Host.Texts.Count(t => t.StartsWith("0.35 ")));
            Assert.Contains("0.35 < 7 (ENTREE) >", Host.Texts);
            Assert.True(Host.ControlsDisabled);
            Assert.Contains("1.2 ~w~WIN : ~g~7/30", Host.Texts);
        }

        [Fact]
        public void MenuWrapsBothWaysAndItsReturnRowsResetReloadAndEdit()
        {
            Start("UseLocalMode=true");
            Press(Keys.U, Keys.F5, Keys.Up, Keys.Return);
            Assert.Contains("WIN : ~w~0/30", Frame());
            Assert.DoesNotContain("DORVETOR ADMIN", Screen);

            File.WriteAllText("scripts/config.txt", "UseLocalMode=true\nLocalWinGoal=20\nServerUrl=" + url);
            Press(Keys.F5, Keys.Up, Keys.Return);
            Assert.Equal("~g~Configuration rechargée !", LastTicker);
            Assert.Contains("WIN : ~w~0/20", Frame());

            Press(Keys.F5, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down);
            Host.Lines.Add("champ");
            Press(Keys.Return, Keys.Down, Keys.Down, Keys.Down, Keys.Down);
            Host.Lines.Add("3");
            Press(Keys.Return);
            Assert.Contains("DORVETOR ADMIN", Frame());
            Press(Keys.F5);
            string screen = Frame();
            Assert.Contains("CHAMP : ~w~0/20", screen);
            Assert.Contains("MORT: ~w~3", screen);
        }

        [Fact]
        public void AbortStopsDrawingAndPosting()
        {
            Serve();
            Start();
            Ped.Position = new Vector3(10, 0, 0);
            Assert.True(Until(() => Got("player-status")));
            Host.Abort();
            Ped.Position = new Vector3(20, 0, 0);
            Ped.Health = 0;
            Run(0.8);
            Assert.Equal("", Screen);
            Assert.False(Got("\"x\":20.0") || Got("update-death"));
        }

        [Fact]
        public void ErrorsAreAppendedToTheLogAndTheGameGoesOn()
        {
            Start();
            // Read until the append has written the whole entry; a read during the append can fail.
            Assert.True(Until(() => { try { return File.ReadAllText("scripts/dorvetor_logs.txt").Contains("HttpRequestException"); } catch (IOException) { return false; } }));
            Assert.Contains("MORT: ~w~0", Frame());
        }

        [Fact]
        public void DeathCancelsTheSentenceTheSummitCountdownAndAPendingTeleport()
        {
            Start("UseLocalMode=true");
            Press(Keys.F7);
            Ped.Health = 0;
            Host.Frame();
            Ped.Health = 200;
            Assert.DoesNotContain("PRISON", Frame());
            Assert.False(Ped.IsInvincible);

            Ped.Position = Summit;
            Assert.True(Until(() => Screen.Contains("RESTER AU SOMMET")));
            Ped.Health = 0;
            Host.Frame();
            Assert.Equal("~r~ANNULÉ : Mort", LastTicker);
            Ped.Health = 200;
            Assert.DoesNotContain("RESTER AU SOMMET", Frame());

            Press(Keys.F12);
            Ped.Health = 0;
            Host.Frame();
            Ped.Health = 200;
            Run(0.3);
            Assert.True(Near(Summit));
        }

        [Fact]
        public void AKeyFileWithNoKeyLeavesTheOverlayInert()
        {
            key = "Key:";
            Serve(1);
            Start("UseLocalMode=true");
            Assert.True(Until(() => Got("check-update")));
            Ped.Position = Summit;
            Ped.Health = 0;
            Run(1.2);
            Assert.Equal("", Screen);
            Assert.Equal(1, Count(""));
        }
    }
}
