/*
 * Tracks the player's deaths and position, runs a Mount Chiliad zone countdown, a prison sentence
 * and a forced dance, draws a HUD with win counters and an admin menu, and reports state to a web
 * server identified by a token. The script host raises OnTick on its script thread and OnKeyUp on
 * key release, and nearly all game logic hangs off those two. Network calls run on pool threads
 * through FireAndForget, and any game state they must change is queued on _mainThreadActions for
 * OnTick to run. Most timers share one convention: a DateTime field set to DateTime.MaxValue means
 * not armed. Queued teleports go through a small state machine that advances once per tick.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using UI = GTA.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;

namespace GTAVScript
{
    /// <summary>
    /// Derives from GTA.Script, so the host constructs it and raises its Tick, KeyUp and Aborted
    /// events. All fields are touched on the script thread except those that the pool-thread send
    /// and fetch methods read or write.
    /// </summary>
    public class DeathTracker : GTA.Script
    {
        // === CONFIGURATION ===
        // key.txt and config.txt, which File.Exists checks, use '/': Windows takes it too, and
        // Mono's File.Exists does not map a '\' even with MONO_IOMAP=all.
        private const string TokenFilePath = @"scripts/key.txt";
        /// <summary>
        /// Every logging catch block in the class appends here through LogErrorToFile.
        /// </summary>
        private const string LogFilePath = @"scripts\dorvetor_logs.txt";
        /// <summary>
        /// Not const because config.txt can replace it with a ServerUrl line. Each endpoint is
        /// built by appending a path such as /api/clientData, so a configured value ending in '/'
        /// yields a double slash.
        /// </summary>
        private string ServerUrl = "https://stream-tracker.example";
        /// <summary>
        /// Sent as the version query parameter of the update check and shown in the startup ticker.
        /// </summary>
        private const string CurrentVersion = "1.0.7";
        // === END CONFIGURATION ===

        private int CurrentDuoWins { get => currentDuoIndex == 0 ? localWins : localWins2; set { if (currentDuoIndex == 0) localWins = value; else localWins2 = value; } }
        /// <summary>
        /// Like CurrentDuoWins just above, these route reads and writes to the first or second set
        /// of duo fields by currentDuoIndex. Code that uses them acts only on the active duo.
        /// </summary>
        private int CurrentDuoGoal { get => currentDuoIndex == 0 ? localWinGoal : localWinGoal2; set { if (currentDuoIndex == 0) localWinGoal = value; else localWinGoal2 = value; } }
        private string CurrentDuoColor { get => currentDuoIndex == 0 ? winPositiveColor : winPositiveColor2; set { if (currentDuoIndex == 0) winPositiveColor = value; else winPositiveColor2 = value; } }
        private string CurrentDuoLabel { get => currentDuoIndex == 0 ? winLabel : winLabel2; set { if (currentDuoIndex == 0) winLabel = value; else winLabel2 = value; } }

        /// <summary>
        /// Picks the HUD colour tag for a win count. Negative counts are red and zero is white
        /// whatever is configured, and a positive count uses the configured colour name, compared
        /// case-insensitively. For example, wins 3 with "purple" give ~p~, and any unrecognised
        /// name falls back to green.
        /// </summary>
        private string GetDuoColorCode(int wins, string positiveColor)
        {
            if (wins < 0) return "~r~";
            if (wins == 0) return "~w~";
            if (positiveColor.Equals("Blue", StringComparison.OrdinalIgnoreCase)) return "~b~";
            if (positiveColor.Equals("Yellow", StringComparison.OrdinalIgnoreCase)) return "~y~";
            if (positiveColor.Equals("Purple", StringComparison.OrdinalIgnoreCase)) return "~p~";
            if (positiveColor.Equals("Red", StringComparison.OrdinalIgnoreCase)) return "~r~";
            return "~g~";
        }

        /// <summary>
        /// Null when key.txt is missing or holds nothing after "Key:". OnTick does almost nothing
        /// while it is null or empty, and every payload and the clientData query carry it.
        /// </summary>
        private string token;
        private bool isDisposed = false;
        /// <summary>
        /// Only FetchTimerDuration changes it, from the server's "expired" field. While it is false
        /// OnKeyUp drops every key, menu included, until a later check reports not expired.
        /// </summary>
        private bool isTokenValid = true;
        /// <summary>
        /// Starts at MinValue, so the first tick that has a token already counts as overdue and
        /// checks at once.
        /// </summary>
        private DateTime lastTokenCheckUtc = DateTime.MinValue;
        private readonly TimeSpan tokenCheckInterval = TimeSpan.FromMinutes(5);
        private readonly HttpClient httpClient;
        /// <summary>
        /// Pool-thread callbacks enqueue closures here instead of writing game state themselves.
        /// OnTick drains the queue at the start of every tick, before its token and player checks.
        /// </summary>
        private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();

        // Mort
        private bool playerWasDead = false;
        /// <summary>
        /// deathCount is what SendDeathCount reports. localDeaths, further down, is the shown
        /// counter that the menu can edit or zero, so the two can differ.
        /// </summary>
        private int deathCount = 0;

        // Position per-frame
        private Vector3 lastPosition = Vector3.Zero;

        // === MT. CHIALIAD / ZONE SPÉCIALE ===
        private Vector3 mtChiliadCenter = new Vector3(501.393f, 5604.218f, 797.910f); // Coordonnées du Mont Chiliad
        /// <summary>
        /// Compared with the 3D distance to mtChiliadCenter, so height counts as well as ground
        /// position.
        /// </summary>
        private const float mtChiliadRadius = 4.0f; // Diamètre 8m = Rayon 4m
        /// <summary>
        /// Destination for zone wins and the win-timer key, and the fallback for any teleport whose
        /// destination is Vector3.Zero.
        /// </summary>
        private Vector3 airportPosition = new Vector3(-1388.6f, -3111.61f, 14.5f); // Coordonnées TP LS Airport
        
        // === PRISON ===
        private Vector3 prisonYardPosition = new Vector3(1680f, 2513f, 45.5f); // Cour de Bolingbroke (Centre)
        /// <summary>
        /// Also a 3D distance. Leaving this sphere while a sentence runs pulls the player back to
        /// the yard in HandlePrisonLogic.
        /// </summary>
        private const float prisonRadius = 80f; // Rayon large pour couvrir la prison
        /// <summary>
        /// isInPrisonZone and prisonEnterTimeUtc only time the one-second grace after entering the
        /// yard. The sentence itself lives in prisonTpTriggerUtc.
        /// </summary>
        private bool isInPrisonZone = false;
        private DateTime? prisonEnterTimeUtc = null;
        /// <summary>
        /// Limits the server sync in HandlePrisonLogic to one fetch per durationFetchInterval.
        /// </summary>
        private DateTime lastPrisonFetchUtc = DateTime.MinValue;
        /// <summary>
        /// End of the current sentence, with MaxValue meaning no sentence. Hotkeys, the server
        /// sync, the HUD and the snapshot all read it.
        /// </summary>
        private DateTime prisonTpTriggerUtc = DateTime.MaxValue;
        /// <summary>
        /// Where the player goes on release. Vector3.Zero means nothing is saved, and release then
        /// falls back to airportPosition.
        /// </summary>
        private Vector3 prisonReturnPosition = Vector3.Zero;

        // Machine d'état de téléportation robuste
        private enum TeleportState { Idle, Pending, WaitingUnpause, Executing, Cooldown }
        /// <summary>
        /// Advanced one step per tick by TickTeleportStateMachine and changed elsewhere only
        /// through SetTpState.
        /// </summary>
        private TeleportState tpState = TeleportState.Idle;
        /// <summary>
        /// Stamped by SetTpState. Only the Cooldown state reads it.
        /// </summary>
        private DateTime tpStateChangedUtc = DateTime.MinValue;
        private const string ConfigScriptPath = @"scripts/config.txt"; // Fichier de config final
        /// <summary>
        /// Length of the Cooldown state. The admin menu edits it with a floor of 0.
        /// </summary>
        private int tpDelaySeconds = 2;              // 2 secondes par défaut (Ajustable)
        /// <summary>
        /// Carried from Pending through WaitingUnpause to Executing. A zero value there means the
        /// airport.
        /// </summary>
        private Vector3 currentTpDestination = Vector3.Zero;

        // Envoi HUD uniquement en prison
        private DateTime lastPrisonOverlayPushUtc = DateTime.MinValue;
        private readonly TimeSpan prisonOverlayPushInterval = TimeSpan.FromSeconds(1);

        // Police Ignore temporaire
        private bool shouldIgnorePoliceOnce = false;
        
        // Envoi position distance
        private DateTime lastDistanceUpdateUtc = DateTime.MinValue;
        /// <summary>
        /// Together with the 0.1 m movement test in OnTick, this caps position reports at two per
        /// second. A player standing still sends none.
        /// </summary>
        private readonly TimeSpan distanceUpdateInterval = TimeSpan.FromMilliseconds(500);

        // Danse
        private const string DanceDict = "anim@mp_player_intcelebrationmale@uncle_disco";
        private const string DanceAnim = "uncle_disco";
        /// <summary>
        /// Seconds added per dance-key press, read from DanceDuration in config.txt.
        /// </summary>
        private int danceDurationSeconds = 15;
        /// <summary>
        /// MaxValue means not dancing. While it is set, HandleDanceLogic blocks controls and
        /// DrawSoloHUD shows the dance countdown in place of its normal lines.
        /// </summary>
        private DateTime danceEndTimeUtc = DateTime.MaxValue;

        // Configuration touches
        private Keys addPrisonTimeKey = Keys.F7;
        private Keys subPrisonTimeKey = Keys.F8;
        private Keys danceKey = Keys.F9;
        private bool showSpeed = true;
        private bool showChiliad = true;

        /// <summary>
        /// Seconds added by addPrisonTimeKey and removed by subPrisonTimeKey on each press, read
        /// from AdjustSeconds.
        /// </summary>
        private int prisonAdjustSeconds = 10;

        // === GESTION ENTRÉE/SORTIE ZONE ===
        private bool isInZone = false;
        /// <summary>
        /// Recorded on zone entry and compared by HasPlayerMovedSignificantly.
        /// </summary>
        private Vector3 entryPosition = Vector3.Zero;
        /// <summary>
        /// Start of the one-second grace before any zone countdown logic runs. Null while outside
        /// the zone.
        /// </summary>
        private DateTime? zoneEnterTimeUtc = null;
        /// <summary>
        /// Limits online-mode server fetches while in the zone to one every durationFetchInterval.
        /// </summary>
        private DateTime lastDurationFetchUtc = DateTime.MinValue;
        private readonly TimeSpan durationFetchInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// When the zone win and teleport fire. MaxValue means no countdown is armed.
        /// </summary>
        private DateTime zoneTpTriggerUtc = DateTime.MaxValue;
        /// <summary>
        /// Turns on zone wins, the win HUD and the win hotkeys. When false, the server supplies the
        /// zone countdown instead.
        /// </summary>
        private bool useLocalMode = false;
        /// <summary>
        /// Serves as both the first bonus level and the amount each further bonus press adds.
        /// </summary>
        private int bonusMultiplierStep = 2; // Palier par défaut (X2)
        /// <summary>
        /// Seconds each bonus press adds, and each sub-bonus press removes.
        /// </summary>
        private int bonusDurationSeconds = 30; // Temps de bonus ajouté par pression

        /// <summary>
        /// Local-mode zone countdown. The admin menu keeps it at 1 or more.
        /// </summary>
        private int zoneDurationSeconds = 12; // Durée par défaut (12s)

        /// <summary>
        /// When set, a local zone win also calls TriggerBonus.
        /// </summary>
        private bool zoneTriggersBonus = false; // Activation du palier X2 en zone
        /// <summary>
        /// When set, a zone win credits currentMultiplier wins. When clear, it credits 1.
        /// </summary>
        private bool useMultiplierInZone = true; // Appliquer le multiplicateur X2 en zone

        // === SPLASH TEXT & COMPTE À REBOURS ===
        private string splashText = "";
        /// <summary>
        /// Splash text is drawn only inside DrawDorvetorWinSystem, which returns early outside
        /// local mode.
        /// </summary>
        private DateTime splashEndTime = DateTime.MinValue;
        /// <summary>
        /// Mirrors zoneTpTriggerUtc in local mode only. DrawLocalChiliadTimer counts down to it.
        /// </summary>
        private DateTime localChiliadTimerEndUtc = DateTime.MaxValue;
        /// <summary>
        /// True only while a local zone countdown is armed. It decides whether the big centre timer
        /// is drawn and whether cancellation notices appear.
        /// </summary>
        private bool isLocalChiliadTimerActive = false;

        // Configuration des touches
        private Keys toggleModeKey = Keys.F10; 
        private Keys addWin1Key = Keys.U;
        private Keys addWin5Key = Keys.I;
        private Keys addWin10Key = Keys.O;
        private Keys subWin1Key = Keys.J;
        private Keys subWin5Key = Keys.K;
        private Keys subWin10Key = Keys.L;
        private Keys resetSessionKey = Keys.N;
        private Keys addGoalKey = Keys.M;
        private Keys toggleBonusKey = Keys.F11;
        private Keys subBonusKey = Keys.B;
        private Keys addTimerKey = Keys.F12;
        /// <summary>
        /// Order matters here. The HTTP client must exist before CheckForUpdate uses it, and
        /// settings load first so that a ServerUrl from config.txt already applies to the update
        /// check. CheckForUpdate is async void, so construction does not wait for it.
        /// </summary>
        public DeathTracker()
        {
            // 30 seconds is the upper bound for any request made through this client.
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // A missing key file is created here with an empty key, which leaves the script idle
            // until a key is filled in and the scripts are reloaded.
            token = LoadOrCreateTokenFile();

            LoadScriptSettings();
            CheckForUpdate();

            UI.Notification.PostTicker($"Dorvetor GTA Script - v{CurrentVersion}", false, false);

            // KeyUp fires on release, so holding a key down triggers its action only once.
            KeyUp += OnKeyUp;
            Tick += OnTick;
            Aborted += OnAborted;
            // An interval of 0 asks the host to raise Tick as often as it can. The per-frame
            // drawing and control blocking rely on this.
            Interval = 0;
        }

        /// <summary>
        /// Either writes a commented default config.txt and returns, or reads an existing file line
        /// by line. It is called from the constructor, from the admin menu and by Shift+R. A reload
        /// applies the file's values on top of the current ones, so settings absent from the file
        /// keep whatever they hold now.
        /// </summary>
        private void LoadScriptSettings()
        {
            try
            {
                if (!File.Exists(ConfigScriptPath))
                {
                    // Labels, display flags, colours and bonus values are written from the current
                    // fields, so the generated file matches the in-memory defaults. bool fields
                    // print as True or False, which bool.TryParse accepts on reading.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("# === CONFIGURATION DORVETOR CHAOS MODS ===");
                    sb.AppendLine("# Modifiez les valeurs après le '='");
                    sb.AppendLine("");
                    sb.AppendLine("# --- Affichage HUD ---");
                    sb.AppendLine("ShowSpeed=true       # true = Afficher la vitesse, false = Cacher");
                    sb.AppendLine("ShowChiliad=true    # true = Afficher distance Mont Chiliad, false = Cacher");
                    sb.AppendLine("");
                    sb.AppendLine("# --- Contrôles Prison ---");
                    sb.AppendLine("# Liste des touches : https://docs.microsoft.com/en-us/dotnet/api/system.windows.forms.keys");
                    sb.AppendLine("AddTimeKey=F7        # Touche pour AJOUTER du temps (ex: F7, F10, Add)");
                    sb.AppendLine("RemoveTimeKey=F8     # Touche pour RETIRER du temps (ex: F8, F9, Subtract)");
                    sb.AppendLine("AdjustSeconds=10     # Nombre de secondes ajoutées/retirées par pression");
                    sb.AppendLine("");
                    sb.AppendLine("# --- Danse ---");
                    sb.AppendLine("DanceKey=F9          # Touche pour forcer la danse (ex: F9)");
                    sb.AppendLine("DanceDuration=15      # Durée de la danse en secondes");
                    sb.AppendLine("");
                    sb.AppendLine("# --- Système Win & Local Mode ---");
                    sb.AppendLine("UseLocalMode=false   # true = Local (Jeu), false = Dorvetor (Web)");
                    sb.AppendLine("LocalWinGoal=30      # Objectif de wins par défaut");
                    sb.AppendLine("");
                    sb.AppendLine("# Touches (U, I, O, L évite les problèmes d'armes)");
                    sb.AppendLine("ToggleModeKey=F10    # Switcher entre mode Web et Local");
                    sb.AppendLine("AddWin1Key=U          # Ajouter 1 Win");
                    sb.AppendLine("AddWin5Key=I          # Ajouter 5 Wins");
                    sb.AppendLine("AddWin10Key=O         # Ajouter 10 Wins");
                    sb.AppendLine("SubWin1Key=J          # Retirer 1 Win");
                    sb.AppendLine("SubWin5Key=K          # Retirer 5 Wins");
                    sb.AppendLine("SubWin10Key=L         # Retirer 10 Wins");
                    sb.AppendLine("ResetSessionKey=N    # Remettre les wins à 0");
                    sb.AppendLine("AddGoalKey=M          # Ajouter +10 à l'objectif");
                    sb.AppendLine("SubGoalKey=Oemcomma   # Retirer -10 à l'objectif");
                    sb.AppendLine("WinPositiveColor=Green # Couleur pour wins > 0 (Green, Blue, Yellow, Purple)");
                    sb.AppendLine("WinLabel=" + winLabel + "        # Texte affiché avant les wins");
                    sb.AppendLine("ShowSoloSpeed=" + showSpeed + "  # Afficher la vitesse (OUI/NON)");
                    sb.AppendLine("ShowSoloChiliad=" + showChiliad + " # Afficher la distance Chiliad (OUI/NON)");
                    sb.AppendLine("ShowLocalDeaths=" + showLocalDeaths + " # Afficher les morts (OUI/NON)");
                    sb.AppendLine("DeathsColor=" + deathsColor + "       # Couleur des morts (Red, White, etc)");
                    sb.AppendLine("BonusMultiplierStep=" + bonusMultiplierStep + " # Valeur du palier de bonus (ex: 2 pour X2, 15 pour X15)");
                    sb.AppendLine("BonusDurationSeconds=" + bonusDurationSeconds + " # Temps ajouté au bonus par pression (secondes)");
                    sb.AppendLine("ToggleBonusKey=F11   # Ajouter Bonus");
                    sb.AppendLine("SubBonusKey=B        # Retirer Bonus (-30s, -X2)");
                    sb.AppendLine("AddTimerKey=F12      # Déclencher une WIN (Win + Timer + TP)");
                    sb.AppendLine("WinTimerSeconds=60    # Secondes de timer par Win");
                    sb.AppendLine("");
                    sb.AppendLine("# --- Système Duo ---");
                    sb.AppendLine("ToggleDuoModeKey=F6  # Touche pour ACTIVER le mode Duo (affiche les deux)");
                    sb.AppendLine("ToggleDuoKey=F3      # Touche pour SWITCHER entre les deux Wins");
                    sb.AppendLine("LocalWinGoal2=30     # Objectif de wins pour le Duo 2");
                    sb.AppendLine("WinPositiveColor2=Blue # Couleur positive Duo 2 (Blue, Green, Yellow, etc)");
                    sb.AppendLine("WinLabel2=" + winLabel2 + "       # Texte affiché avant les wins Duo 2");
                    sb.AppendLine("");
                    sb.AppendLine("# Note: Redémarrez les scripts (Ctrl+R en jeu) pour appliquer les changements.");
                    File.WriteAllText(ConfigScriptPath, sb.ToString());
                    // The first run ends here. The file just written is not read back.
                    return;
                }

                string[] lines = File.ReadAllLines(ConfigScriptPath);
                foreach (var line in lines)
                {
                    // Gérer les commentaires (tout ce qui suit un # est ignoré)
                    string cleanLine = line.Split('#')[0].Trim();
                    // For example, "AddTimeKey=F7   # note" becomes "AddTimeKey=F7". A '#'
                    // anywhere ends the value, so no setting can contain one.
                    if (string.IsNullOrWhiteSpace(cleanLine) || !cleanLine.Contains("=")) continue;
                    
                    string[] parts = cleanLine.Split('=');
                    string key = parts[0].Trim();
                    // Only the first two pieces are used, so for "ServerUrl=a=b" the key is
                    // ServerUrl and the value is "a".
                    string val = parts[1].Trim();

                    // On a value that fails to parse, TryParse still writes the type's default
                    // into the field. "ShowSpeed=yes" sets false, "DanceDuration=abc" sets 0, and
                    // an unknown key name sets Keys.None. Enum.TryParse here is case-sensitive, so
                    // "f7" fails. ShowSpeed and ShowSoloSpeed write the same field, so the later
                    // line in the file wins. For the Solo flags, "OUI" maps to true. Anything that
                    // does not parse as a bool, "NON" included, ends as false. Unknown setting
                    // names are ignored.
                    if (key == "ShowSpeed") bool.TryParse(val, out showSpeed);
                    else if (key == "ShowChiliad") bool.TryParse(val, out showChiliad);
                    else if (key == "AddTimeKey") Enum.TryParse(val, out addPrisonTimeKey);
                    else if (key == "RemoveTimeKey") Enum.TryParse(val, out subPrisonTimeKey);
                    else if (key == "AdjustSeconds") int.TryParse(val, out prisonAdjustSeconds);
                    else if (key == "DanceKey") Enum.TryParse(val, out danceKey);
                    else if (key == "DanceDuration") int.TryParse(val, out danceDurationSeconds);
                    else if (key == "UseLocalMode") bool.TryParse(val, out useLocalMode);
                    else if (key == "LocalWinGoal") int.TryParse(val, out localWinGoal);
                    else if (key == "ToggleModeKey") Enum.TryParse(val, out toggleModeKey);
                    else if (key == "AddWin1Key") Enum.TryParse(val, out addWin1Key);
                    else if (key == "AddWin5Key") Enum.TryParse(val, out addWin5Key);
                    else if (key == "AddWin10Key") Enum.TryParse(val, out addWin10Key);
                    else if (key == "SubWin1Key") Enum.TryParse(val, out subWin1Key);
                    else if (key == "SubWin5Key") Enum.TryParse(val, out subWin5Key);
                    else if (key == "SubWin10Key") Enum.TryParse(val, out subWin10Key);
                    else if (key == "ResetSessionKey") Enum.TryParse(val, out resetSessionKey);
                    else if (key == "AddGoalKey") Enum.TryParse(val, out addGoalKey);
                    else if (key == "SubGoalKey") Enum.TryParse(val, out subGoalKey);
                    else if (key == "MenuKey") Enum.TryParse(val, out menuKey);
                    else if (key == "WinPositiveColor") winPositiveColor = val;
                    else if (key == "WinLabel") winLabel = val;
                    else if (key == "ShowSoloSpeed") bool.TryParse(val.ToUpper() == "OUI" ? "true" : val, out showSpeed);
                    else if (key == "ShowSoloChiliad") bool.TryParse(val.ToUpper() == "OUI" ? "true" : val, out showChiliad);
                    else if (key == "ShowLocalDeaths") bool.TryParse(val.ToUpper() == "OUI" ? "true" : val, out showLocalDeaths);
                    else if (key == "DeathsColor") deathsColor = val;
                    else if (key == "BonusMultiplierStep") int.TryParse(val, out bonusMultiplierStep);
                    else if (key == "BonusDurationSeconds") int.TryParse(val, out bonusDurationSeconds);
                    else if (key == "ToggleBonusKey") Enum.TryParse(val, out toggleBonusKey);
                    else if (key == "SubBonusKey") Enum.TryParse(val, out subBonusKey);
                    else if (key == "AddTimerKey") Enum.TryParse(val, out addTimerKey);
                    else if (key == "ToggleDuoKey") Enum.TryParse(val, out toggleDuoKey);
                    else if (key == "ToggleDuoModeKey") Enum.TryParse(val, out toggleDuoModeKey);
                    else if (key == "LocalWinGoal2") int.TryParse(val, out localWinGoal2);
                    else if (key == "WinPositiveColor2") winPositiveColor2 = val;
                    else if (key == "WinLabel2") winLabel2 = val;
                    else if (key == "ServerUrl") ServerUrl = val;
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }



        /// <summary>
        /// Marks the script as disposed, so send and fetch methods that start afterwards return
        /// before using the client. Errors while disposing the client are ignored.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            isDisposed = true;
            try { httpClient?.Dispose(); } catch { }
        }

        /// <summary>
        /// Bonus end time, with MaxValue meaning no bonus. DrawDorvetorWinSystem resets it to
        /// MaxValue once it has passed.
        /// </summary>
        private DateTime bonusEndTimeUtc = DateTime.MaxValue;
        /// <summary>
        /// Keeps its last value after a bonus runs out. TriggerBonus overwrites it on the next
        /// start, and the sub-bonus key sets it to 1 when it empties the bonus. Win hotkeys apply
        /// it only while the bonus timer runs, but the zone win uses it whenever
        /// useMultiplierInZone is set.
        /// </summary>
        private int currentMultiplier = 1; // Le niveau du Bonus (X10, X15, etc.)
        private Keys subGoalKey = Keys.Oemcomma;
        /// <summary>
        /// Toggled from config and the menu. Editing the death count in the menu also switches it
        /// on.
        /// </summary>
        private bool showLocalDeaths = true;
        /// <summary>
        /// Incremented once per death in OnTick. The admin menu can change or zero it, and it is
        /// drawn only when showLocalDeaths is set.
        /// </summary>
        private int localDeaths = 0;
        /// <summary>
        /// Only White, Yellow and Blue change the colour in DrawSoloHUD. Any other name gives red.
        /// </summary>
        private string deathsColor = "Red";

        // === SYSTÈME DUO (2 JOUEURS) ===
        private bool isDuoMode = false;
        /// <summary>
        /// Chooses which set of wins, goal, colour and label fields the CurrentDuo properties read
        /// and write.
        /// </summary>
        private int currentDuoIndex = 0; // 0 = J1, 1 = J2
        /// <summary>
        /// Swaps the active duo, which also moves its counter to the large centre position.
        /// </summary>
        private Keys toggleDuoKey = Keys.F3;
        /// <summary>
        /// Toggles whether both counters are drawn or only the active one.
        /// </summary>
        private Keys toggleDuoModeKey = Keys.F6;
        
        // Console 1 (J1/STREAMER)
        private int localWins = 0;
        /// <summary>
        /// Goal for the first duo. Counts above it are drawn as goal plus overflow.
        /// </summary>
        private int localWinGoal = 30;
        private string winPositiveColor = "Green";
        private string winLabel = "WIN";
        
        // Console 2 (J2/VIRTUAL)
        private int localWins2 = 0;
        /// <summary>
        /// Goal for the second duo, handled the same way.
        /// </summary>
        private int localWinGoal2 = 30;
        private string winPositiveColor2 = "Blue";
        private string winLabel2 = "WIN";

        // === SYSTÈME DE MENU ADMIN ===
        private bool isMenuOpen = false;
        /// <summary>
        /// Kept within 0..17 by the wrap-around in OnKeyUp. It is also the row DrawAdminMenu
        /// highlights.
        /// </summary>
        private int menuIndex = 0;
        /// <summary>
        /// The default is F5, a key no other default uses. The menu check runs first in OnKeyUp,
        /// so a key shared with another setting only toggles the menu.
        /// </summary>
        private Keys menuKey = Keys.F5;

        /// <summary>
        /// Starts or extends the bonus. With step 2 and 30 s, the first press gives X2 for 30 s. A
        /// press while it runs gives X4 with about 60 s left, and the next gives X6 with about 90
        /// s. A press after expiry starts over at X2.
        /// </summary>
        private void TriggerBonus()
        {
            if (bonusEndTimeUtc == DateTime.MaxValue || DateTime.UtcNow > bonusEndTimeUtc)
            {
                bonusEndTimeUtc = DateTime.UtcNow.AddSeconds(bonusDurationSeconds);
                currentMultiplier = bonusMultiplierStep; // Initialise au palier configuré (ex: X2)
            }
            else
            {
                bonusEndTimeUtc = bonusEndTimeUtc.AddSeconds(bonusDurationSeconds);
                currentMultiplier += bonusMultiplierStep; // Ajoute le palier configuré (ex: X2 -> X4 -> X6)
            }
            // Truncated to whole seconds, so the total shown can read one less than the sum of the
            // presses, for example 59 rather than 60.
            int total = (int)(bonusEndTimeUtc - DateTime.UtcNow).TotalSeconds;
            UI.Notification.PostTicker($"~y~Bonus X{currentMultiplier}: +{bonusDurationSeconds}s (Total: {total}s)", false, false);
        }

        /// <summary>
        /// Appends one line per exception, stamped with local time. Any failure to write is
        /// swallowed, so calling this from a catch block cannot throw a second exception.
        /// </summary>
        private void LogErrorToFile(Exception ex)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, logEntry);
            }
            catch { }
        }

        /// <summary>
        /// Returns the text after "Key:", trimmed. "Key:abc" gives "abc". A bare "Key:" splits into
        /// nothing and gives null. "Key:   " gives an empty string, which OnTick treats the same as
        /// null. A missing file is created holding "Key:" and also gives null.
        /// </summary>
        private string LoadOrCreateTokenFile()
        {
            try
            {
                if (!File.Exists(TokenFilePath))
                {
                    File.WriteAllText(TokenFilePath, "Key:");
                    return null;
                }
                string content = File.ReadAllText(TokenFilePath);
                string[] tokens = content.Split(new[] { "Key:" }, StringSplitOptions.RemoveEmptyEntries);
                return tokens.Length > 0 ? tokens[0].Trim() : null;
            }
            catch (Exception ex) { LogErrorToFile(ex); return null; }
        }

        /// <summary>
        /// Runs once from the constructor. Any exception, whether network, parsing or dialog, is
        /// only logged.
        /// </summary>
        private async void CheckForUpdate()
        {
            try
            {
                if (isDisposed) return;
                // Continuations after ConfigureAwait(false) run on a pool thread, so the message
                // box below is shown from that thread and not from the script thread.
                var res = await httpClient.GetAsync($"{ServerUrl}/api/check-update?version={CurrentVersion}").ConfigureAwait(false);
                if (res.IsSuccessStatusCode)
                {
                    dynamic data = JsonConvert.DeserializeObject(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // A response without updateAvailable fails this cast and ends in the catch,
                    // which only logs it.
                    if ((bool)data.updateAvailable == true)
                    {
                        string changelog = (string)data.changelog;
                        string message = $"Nouvelle version disponible !\r\n\r\nChangelog:\r\n{changelog}\r\n\r\nOuvrir le site pour télécharger ?";
                        var result = MessageBox.Show(message, "Mise à jour Dorvetor", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (result == DialogResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo { FileName = ServerUrl + "/dashboard", UseShellExecute = true });
                            // Environment.Exit ends the whole process the script runs in, not just
                            // this script.
                            Environment.Exit(0);
                        }
                    }
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Runs once per host tick. It drains queued callbacks, stops without a token, and
        /// schedules the periodic token check. It then either handles a death edge and stops, or
        /// runs the alive-only zone, position, police and prison steps, followed by teleport, dance
        /// and all drawing. While the player is dead nothing after the death branch runs, so no HUD
        /// is drawn and the teleport machine does not advance.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                // Traitement de la file d'attente vers le thread principal
                while (_mainThreadActions.TryDequeue(out Action remoteAction))
                {
                    // Each queued action is isolated, so one failing callback does not stop the
                    // rest of the queue from running this tick.
                    try { remoteAction(); }
                    catch (Exception ex) { LogErrorToFile(ex); }
                }

                // Everything below, the HUD included, needs a token. The queue above still drains
                // without one.
                if (isDisposed || string.IsNullOrEmpty(token)) return;

                if (DateTime.UtcNow - lastTokenCheckUtc >= tokenCheckInterval)
                {
                    lastTokenCheckUtc = DateTime.UtcNow;
                    // Only the effect on isTokenValid matters here. The returned duration is
                    // discarded.
                    FireAndForget(async () => { await FetchTimerDuration(); });
                }

                var player = Game.Player?.Character;
                // Skips the whole tick when there is no valid player ped.
                if (player == null || !player.Exists() || player.Handle == 0) return;

                if (player.IsDead)
                {
                    // playerWasDead turns the IsDead state into one event. These steps run on the
                    // first dead tick only, and the flag clears on the first alive tick.
                    if (!playerWasDead)
                    {
                        playerWasDead = true;
                        deathCount++;
                        localDeaths++;

                        if (isLocalChiliadTimerActive) UI.Notification.PostTicker("~r~ANNULÉ : Mort", false, false);
                        // Dying ends any zone countdown, any prison sentence and any queued
                        // teleport. ResetPrisonState also removes sentence invincibility.
                        ResetZoneState();
                        ResetPrisonState();
                        SetTpState(TeleportState.Idle, Vector3.Zero);

                        // Both sends block on pool threads, never on the tick.
                        FireAndForget(() => SendDeathCount());
                        FireAndForget(() => SendZoneLog("mort"));
                    }
                    // While dead, nothing below runs: no HUD, no dance timer, no teleport step.
                    return;
                }
                else
                {
                    playerWasDead = false;

                    HandleZoneDetectionAndTimer(player);

                    // A player standing still sends nothing. One who is moving sends at most every
                    // 500 ms.
                    bool shouldSendPos = player.Position.DistanceTo(lastPosition) > 0.1f;
                    bool canSendPosByInterval = (DateTime.UtcNow - lastDistanceUpdateUtc) >= distanceUpdateInterval;

                    if (shouldSendPos && canSendPosByInterval)
                    {
                        lastPosition = player.Position;
                        lastDistanceUpdateUtc = DateTime.UtcNow;

                        // Game values are read here on the script thread. The pool thread only
                        // serializes the finished snapshot.
                        var snapshot = BuildPlayerSnapshot(player, lastPosition);
                        FireAndForget(() => SendFullPlayerData(snapshot));
                    }

                    // Set by the Executing teleport step. Because the state machine runs after
                    // this point, the flag is consumed on the next alive tick.
                    if (shouldIgnorePoliceOnce)
                    {
                        SetPoliceIgnored(true);
                        shouldIgnorePoliceOnce = false;
                    }

                    HandlePrisonLogic(player);
                }


                // Reached only while alive, because the dead branch returns earlier.
                TickTeleportStateMachine(player);
                HandleDanceLogic(player);

                // Dessiner le HUD solo (Toujours)
                DrawSoloHUD(player);

                // Dessiner le HUD des Wins (Uniquement mode Local)
                DrawDorvetorWinSystem();

                // Dessiner le timer local Chiliad si actif
                if (isLocalChiliadTimerActive) DrawLocalChiliadTimer();
                
                // Dessiner le menu admin s'il est ouvert
                // DISABLE_ALL_CONTROL_ACTIONS holds for one frame, so it is called on every frame
                // that the menu stays open.
                if (isMenuOpen) { Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0); DrawAdminMenu(); }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Builds one multi-line text block and draws it centred near the bottom. A running
        /// sentence or dance replaces the speed, Chiliad and death lines. Drawing errors are
        /// swallowed, so a bad frame only skips the HUD.
        /// </summary>
        private void DrawSoloHUD(Ped player)
        {
            try
            {
                // Velocity is in metres per second, and ×3.6 gives km/h. For example, 25 m/s shows
                // as 90 KM/H.
                float speedKmh = player.Velocity.Length() * 3.6f;
                float distToChiliad = player.Position.DistanceTo(mtChiliadCenter);

                string content = "";
                
                // 1. Affichage State (Priorité haute)
                bool inPrison = prisonTpTriggerUtc != DateTime.MaxValue;
                // Both countdowns use the MaxValue sentinel. When either is active, the standard
                // lines below are hidden.
                bool inDance = danceEndTimeUtc != DateTime.MaxValue;

                if (inPrison)
                {
                     // Clamped at 0 because the deadline can already have passed by the time this
                     // draws.
                     int remaining = Math.Max(0, (int)(prisonTpTriggerUtc - DateTime.UtcNow).TotalSeconds);
                     content += $"~r~PRISON: ~w~{remaining}s\n";
                     content += $"~r~~h~ACTIONS DÉSACTIVÉES\n";
                }

                if (inDance)
                {
                     int remaining = Math.Max(0, (int)(danceEndTimeUtc - DateTime.UtcNow).TotalSeconds);
                     content += $"~p~DANSE: ~w~{remaining}s\n";
                }

                // 2. Affichage Standard (Si pas en prison ni danse)
                if (!inPrison && !inDance)
                {
                    if (showSpeed)
                    {
                        content += $"~y~VITESSE: ~w~{speedKmh:0} KM/H\n";
                    }
                    if (showChiliad)
                    {
                        content += $"~b~MONT CHILLIAD: ~w~{distToChiliad:0}m\n";
                    }
                    if (showLocalDeaths)
                    {
                        // Any colour name other than White, Yellow or Blue, Red included, gives
                        // red.
                        string dColor = "~r~";
                        if (deathsColor.Equals("White", StringComparison.OrdinalIgnoreCase)) dColor = "~w~";
                        else if (deathsColor.Equals("Yellow", StringComparison.OrdinalIgnoreCase)) dColor = "~y~";
                        else if (deathsColor.Equals("Blue", StringComparison.OrdinalIgnoreCase)) dColor = "~b~";
                        content += $"{dColor}MORT: ~w~{localDeaths}\n";
                    }
                }

                // With every line hidden there is nothing to draw.
                if (string.IsNullOrEmpty(content)) return;

                // Dessiner les stats en bas au centre (aligné avec le Win Monitor)
                var solo = new TextElement(content.TrimEnd('\n'), new System.Drawing.PointF(640, 620), 0.8f, System.Drawing.Color.White, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center, true, true);
                // Point (640, 620) is in the 1280×720 space the other text elements in this class
                // use, so the block is horizontally centred near the bottom.
                solo.Draw();
            }
            catch { }
        }

        /// <summary>
        /// Draws the win counter or counters, the bonus panel and any splash text, all only in
        /// local mode. In duo mode the active duo's counter is large and centred, and the other is
        /// small and translucent at the right. Drawing errors are swallowed.
        /// </summary>
        private void DrawDorvetorWinSystem()
        {
            if (!useLocalMode) return;

            try
            {
                // Text positions here are in a 1280×720 space, and fractions are multiplied out.
                // For example, winMonitorY 0.08 − 0.025 = 0.055 gives y = 39.6.
                float screenW = 1280;
                float screenH = 720;
                
                // === CONFIGURATION ALIGNEMENT ===
                // Centre horizontal (en pourcentage) de la zone du texte Bonus
                float bonusPanelCenterX = 0.5f; // 0.0 = Bord Gauche, 0.5 = Centre, 1.0 = Bord Droit
                
                // Coter verticale du centre de la DERNIERE ligne de texte (Top)
                float winMonitorY = 0.08f; // 8% du haut de l'écran

                // === ÉLÉMENTS ATTENTES ===
                string winPart = "";
                if (!isDuoMode)
                {
                    string colorCode = GetDuoColorCode(CurrentDuoWins, CurrentDuoColor);
                    string winText = CurrentDuoWins > CurrentDuoGoal ? $"{CurrentDuoWins - CurrentDuoGoal}" : $"{CurrentDuoWins}";
                    // With goal 30, 35 wins draw as "WIN : 30(+5)/30", 12 wins as "WIN : 12/30",
                    // and −3 wins in red as "-3/30".
                    winPart = CurrentDuoWins > CurrentDuoGoal ? $"~w~{CurrentDuoLabel} : {colorCode}{CurrentDuoGoal}(+{winText})/{CurrentDuoGoal}" : $"~w~{CurrentDuoLabel} : {colorCode}{winText}/{CurrentDuoGoal}";
                    var winMonitor = new TextElement(winPart, new System.Drawing.PointF(640, (winMonitorY - 0.025f) * screenH), 1.2f, System.Drawing.Color.White, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
                    winMonitor.Draw();
                }
                else
                {
                    // The side counter sits at 82% of the width, x ≈ 1049.6, left-aligned at half
                    // size.
                    float duoSideCounterX = 0.82f;
                    string c1 = GetDuoColorCode(localWins, winPositiveColor);
                    string wt1 = localWins > localWinGoal ? $"{localWins - localWinGoal}" : $"{localWins}";
                    string content1 = localWins > localWinGoal ? $"~w~{winLabel} : {c1}{localWinGoal}(+{wt1})/{localWinGoal}" : $"~w~{winLabel} : {c1}{wt1}/{localWinGoal}";

                    string c2 = GetDuoColorCode(localWins2, winPositiveColor2);
                    string wt2 = localWins2 > localWinGoal2 ? $"{localWins2 - localWinGoal2}" : $"{localWins2}";
                    string content2 = localWins2 > localWinGoal2 ? $"~w~{winLabel2} : {c2}{localWinGoal2}(+{wt2})/{localWinGoal2}" : $"~w~{winLabel2} : {c2}{wt2}/{localWinGoal2}";

                    // The active index decides which counter is the large centred one. The other
                    // becomes the side counter.
                    if (currentDuoIndex == 0)
                    {
                        var w1 = new TextElement(content1, new System.Drawing.PointF(640, (winMonitorY - 0.025f) * screenH), 1.2f, System.Drawing.Color.White, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
                        w1.Draw();
                        var w2 = new TextElement(content2, new System.Drawing.PointF(duoSideCounterX * screenW, (winMonitorY - 0.02f) * screenH), 0.6f, System.Drawing.Color.FromArgb(120, 255, 255, 255), GTA.UI.Font.Pricedown, Alignment.Left, true, true);
                        w2.Draw();
                    }
                    else
                    {
                        var w2 = new TextElement(content2, new System.Drawing.PointF(640, (winMonitorY - 0.025f) * screenH), 1.2f, System.Drawing.Color.White, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
                        w2.Draw();
                        var w1 = new TextElement(content1, new System.Drawing.PointF(duoSideCounterX * screenW, (winMonitorY - 0.02f) * screenH), 0.6f, System.Drawing.Color.FromArgb(120, 255, 255, 255), GTA.UI.Font.Pricedown, Alignment.Left, true, true);
                        w1.Draw();
                    }
                }

                // Alerte Multiplicateur APRÈS le Win Monitor
                if (bonusEndTimeUtc != DateTime.MaxValue)
                {
                    // Whole seconds left. At 0 or below the bonus counts as over, and its end time
                    // is reset in the else branch.
                    int rem = (int)(bonusEndTimeUtc - DateTime.UtcNow).TotalSeconds;
                    if (rem > 0)
                    {
                        // Décalage vertical par rapport au Win Monitor
                        float labelY = winMonitorY + 0.045f; // Ligne du titre légèrement plus bas
                        float valY = winMonitorY + 0.065f;   // Ligne des chiffres

                        // Positionnement horizontal symétrique 
                        float leftColumnX = bonusPanelCenterX - 0.06f;
                        // The columns sit 0.06 of the width either side of the centre, at x =
                        // 563.2 and x = 716.8.
                        float rightColumnX = bonusPanelCenterX + 0.06f;

                        // Affichage des labels (Taille 0.25)
                        var labelLeft = new TextElement("MULTIPLICATEUR", new System.Drawing.PointF(leftColumnX * screenW, labelY * screenH), 0.25f, System.Drawing.Color.White, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center, true, true);
                        var labelRight = new TextElement("TEMPS RESTANT", new System.Drawing.PointF(rightColumnX * screenW, labelY * screenH), 0.25f, System.Drawing.Color.White, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center, true, true);
                        labelLeft.Draw();
                        labelRight.Draw();

                        // Affichage des chiffres (Taille 0.6)
                        string timeStr = $"{rem/60:00}:{rem%60:00}";
                        // The time value above is formatted as minutes and seconds, so 95 s shows
                        // as 01:35.
                        var valLeft = new TextElement($"X" + currentMultiplier, new System.Drawing.PointF(leftColumnX * screenW, valY * screenH), 0.6f, System.Drawing.Color.Yellow, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
                        var valRight = new TextElement(timeStr, new System.Drawing.PointF(rightColumnX * screenW, valY * screenH), 0.6f, System.Drawing.Color.Yellow, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
                        valLeft.Draw();
                        valRight.Draw();
                    }
                    else bonusEndTimeUtc = DateTime.MaxValue;
                }

                // Splash Text
                if (DateTime.UtcNow < splashEndTime)
                {
                    // Centred 50 units above the screen's middle at 1.8 scale, until splashEndTime
                    // passes.
                    var splash = new TextElement(splashText, new System.Drawing.PointF(screenW / 2, (screenH / 2) - 50), 1.8f, System.Drawing.Color.White, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
                    splash.Draw();
                }
            }
            catch {}
        }

        /// <summary>
        /// Replaces any splash already showing rather than queueing a new one.
        /// </summary>
        private void ShowSplash(string text, int seconds)
        {
            splashText = text;
            splashEndTime = DateTime.UtcNow.AddSeconds(seconds);
        }
        
        /// <summary>
        /// Draws the title bar, a frame, the selection bar, 18 labels with values for the first 16,
        /// and an instruction strip. DRAW_RECT takes centre and size as 0–1 screen fractions, while
        /// TextElement takes points in 1280×720. That is why text positions are multiplied by
        /// screenW and screenH and rectangles are not.
        /// </summary>
        private void DrawAdminMenu()
        {
            // === RÉGLAGES GEEK & STYLÉS ===
            float screenW = 1280.0f;
            float screenH = 720.0f;
            
            // Position du panneau
            float menuX = 0.15f; 
            float menuYStart = 0.15f; 
            
            // Dimensions
            float menuW = 0.22f;
            float rowH = 0.038f; 
            
            // Compter les options réelles (exclut le titre)
            string[] options = new string[] {
                "Mode Affichage", "Système Duo", "Wins", "Objectif", "Multiplier", "Label HUD",
                "Afficher Vitesse", "Afficher Chiliad", "Afficher Morts",
                "Nombre Morts", "Palier Mult.", "Durée Bonus", "Délai TP", "Temps Zone", "Mult. Zone", "Bonus Actif Zone", "RECHARGER CONFIG", "REINITIALISER TOUT"
            };
            // menuH = 18 × 0.038 + 0.02 = 0.704. OnKeyUp wraps menuIndex over a hard-coded 18 and
            // switches on the same indices, so options, vals and OnKeyUp change together.
            int optCount = options.Length;
            
            // H dynamique basé sur les options
            float menuH = (optCount * rowH) + 0.02f;

            // 1. FOND DU TITRE
            Function.Call(Hash.DRAW_RECT, menuX, menuYStart, menuW, 0.08f, 0, 0, 0, 255);

            // 2. TITRE
            var title = new TextElement("DORVETOR ADMIN", new System.Drawing.PointF(menuX * screenW, (menuYStart - 0.025f) * screenH), 0.7f, System.Drawing.Color.Yellow, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
            title.Draw();

            // Le cadre englobe le titre et les options
            float menuYMid = menuYStart + (menuH / 2.0f) + 0.04f;
            // menuYMid = 0.15 + 0.352 + 0.04 = 0.542, so the frame spans 0.19 to 0.894 and begins
            // where the 0.08-high title bar ends.
            Function.Call(Hash.DRAW_RECT, menuX, menuYMid, menuW, menuH, 0, 0, 0, 180);

            // 3. BARRE EPAISSE SELECTION (Curseur Blanc)
            float selectY = (menuYStart + 0.04f) + 0.02f + (menuIndex * rowH);
            // For example, menuIndex 0 puts the bar centre at 0.21, and each further row is 0.038
            // lower.
            Function.Call(Hash.DRAW_RECT, menuX, selectY, menuW, rowH, 255, 255, 255, 200);

            // Options
            string[] vals = new string[] {
                isDuoMode ? "DUO" : "SOLO",
                currentDuoIndex == 0 ? "DUO 1" : "DUO 2",
                $"{CurrentDuoWins} (ENTREE)",
                $"{CurrentDuoGoal} (ENTREE)",
                $"X{currentMultiplier}",
                CurrentDuoLabel + " (ENTREE)",
                showSpeed ? "OUI" : "NON",
                showChiliad ? "OUI" : "NON",
                showLocalDeaths ? "OUI" : "NON",
                $"{localDeaths} (ENTREE)",
                $"+{bonusMultiplierStep}",
                $"+{bonusDurationSeconds}s",
                $"{tpDelaySeconds}s",
                $"{zoneDurationSeconds}s",
                useMultiplierInZone ? "OUI" : "NON",
                zoneTriggersBonus ? "OUI" : "NON",
                "",
                ""
            };

            for (int i = 0; i < options.Length; i++)
            {
                var color = (menuIndex == i) ? System.Drawing.Color.Black : System.Drawing.Color.White;
                var valColor = (menuIndex == i) ? System.Drawing.Color.Black : (i >= 16) ? System.Drawing.Color.Red : System.Drawing.Color.FromArgb(200, 200, 200);
                // Row 0's label sits at y = 0.195, which is 0.015 above that row's selection-bar
                // centre.
                float rowCenterY = (menuYStart + 0.04f) + 0.005f + (i * rowH);
                
                // Label
                var label = new TextElement(options[i], new System.Drawing.PointF((menuX - menuW / 2.0f + 0.005f) * screenW, rowCenterY * screenH), 0.35f, color, GTA.UI.Font.ChaletComprimeCologne, Alignment.Left);
                label.Draw();

                // Valeur à DROITE
                if (i < 16)
                {
                    // vals must stay index-aligned with options. Its two trailing empty entries
                    // are never drawn.
                    string displayVal = vals[i];
                    // The selected value is wrapped in arrows, for example "< OUI >".
                    if (menuIndex == i) displayVal = "< " + displayVal + " >";
                    var val = new TextElement(displayVal, new System.Drawing.PointF((menuX + menuW / 2.0f - 0.005f) * screenW, rowCenterY * screenH), 0.35f, valColor, GTA.UI.Font.ChaletComprimeCologne, Alignment.Right);
                    val.Draw();
                }
            }

            // Instructions (En dessous du cadre)
            float instrY = menuYMid + menuH / 2.0f + 0.022f;
            // instrY = 0.542 + 0.352 + 0.022 = 0.916, which places the strip just below the frame.
            Function.Call(Hash.DRAW_RECT, menuX, instrY, menuW, 0.035f, 0, 0, 0, 255); // Fond noir pour les instructions
            var instr = new TextElement("FLECHES: Ajuster | ENTREE: Valider", new System.Drawing.PointF(menuX * screenW, (instrY - 0.012f) * screenH), 0.22f, System.Drawing.Color.White, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center);
            instr.Draw();
        }

        /// <summary>
        /// Shows whole seconds left on the local zone countdown, truncated. 11.7 s shows as 11, and
        /// in the last second nothing is drawn because remaining is 0.
        /// </summary>
        private void DrawLocalChiliadTimer()
        {
            if (localChiliadTimerEndUtc == DateTime.MaxValue) return;
            int remaining = (int)(localChiliadTimerEndUtc - DateTime.UtcNow).TotalSeconds;
            if (remaining <= 0) return;

            float screenW = 1280f;
            float screenH = 720f;
            string timerStr = $"~r~{remaining}";
            var timer = new TextElement(timerStr, new System.Drawing.PointF(screenW / 2f, (screenH / 2f) - 100), 2.5f, System.Drawing.Color.White, GTA.UI.Font.Pricedown, Alignment.Center, true, true);
            timer.Draw();
            var instr = new TextElement("RESTER AU SOMMET", new System.Drawing.PointF(screenW / 2f, (screenH / 2f) - 20), 0.5f, System.Drawing.Color.White, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center, true, true);
            instr.Draw();
        }

        /// <summary>
        /// Called on every alive tick. It tracks entering and leaving the 4 m sphere around
        /// mtChiliadCenter and waits one second after entry. It then fires any armed countdown and,
        /// in local mode, arms a zoneDurationSeconds countdown, or online asks the server for one
        /// every 5 s. When a countdown fires it clears the timer, credits wins in local mode, and
        /// queues a teleport to airportPosition. That teleport takes the player out of the zone,
        /// which resets it on a later tick.
        /// </summary>
        private void HandleZoneDetectionAndTimer(Ped player)
        {
            try
            {
                float distanceToCenter = player.Position.DistanceTo(mtChiliadCenter);
                bool playerInZone = distanceToCenter <= mtChiliadRadius;

                if (playerInZone)
                {
                    // Entry is an edge. The first in-zone tick records the position and time and
                    // logs the entry to the server.
                    if (!isInZone) { isInZone = true; entryPosition = player.Position; zoneEnterTimeUtc = DateTime.UtcNow; FireAndForget(() => SendZoneLog("entré")); }
                    if (HasPlayerMovedSignificantly(player.Position)) { 
                        if (isLocalChiliadTimerActive) ShowSplash("~r~ANNULÉ", 3);
                        ResetZoneState(); 
                        FireAndForget(() => SendZoneLog("quitté")); 
                        return; 
                    }
                    // During the first second after entry the method returns before any countdown
                    // is fired or armed.
                    if (zoneEnterTimeUtc.HasValue && (DateTime.UtcNow - zoneEnterTimeUtc.Value).TotalSeconds < 1) return;

                    // --- GESTION DU COMPTE À REBOURS LOCAL (VICTOIRE) ---
                if (zoneTpTriggerUtc != DateTime.MaxValue)
                {
                    // This check runs before the arming code below, so a countdown that fires this
                    // tick has already cleared its trigger by the time that code runs.
                    if (DateTime.UtcNow >= zoneTpTriggerUtc)
                    {
                        zoneTpTriggerUtc = DateTime.MaxValue;
                        localChiliadTimerEndUtc = DateTime.MaxValue;
                        isLocalChiliadTimerActive = false;

                        if (useLocalMode) {
                            // For example, with multiplier 4 and useMultiplierInZone on, the duo
                            // gains 4 wins. With it off, the gain is 1.
                            int winVal = useMultiplierInZone ? currentMultiplier : 1;
                            CurrentDuoWins += winVal;
                            ShowSplash($"~g~VICTOIRE ! ~w~(+{winVal})", 4);
                            if (zoneTriggersBonus) TriggerBonus();
                        }
                        
                        // Only queued here. The actual move happens over the following ticks in
                        // TickTeleportStateMachine.
                        SetTpState(TeleportState.Pending, airportPosition);
                        UI.Notification.PostTicker("~r~Temps écoulé ! Téléportation...", false, false);
                    }
                }

                // --- MODE LOCAL : Si on reste le timer local suffit ---
                if (useLocalMode)
                {
                    if (zoneTpTriggerUtc == DateTime.MaxValue)
                    {
                        // With the default 12 s, the win and teleport fire 12 s after arming,
                        // about 13 s after entry once the grace second is counted.
                        zoneTpTriggerUtc = DateTime.UtcNow.AddSeconds(zoneDurationSeconds);
                        localChiliadTimerEndUtc = zoneTpTriggerUtc;
                        isLocalChiliadTimerActive = true;
                        UI.Notification.PostTicker($"~y~Zone Chiliad: TP et WIN dans {zoneDurationSeconds}s", false, false);
                    }
                }
                else
                {
                    // --- MODE ONLINE : Sync avec serveur ---
                    if ((DateTime.UtcNow - lastDurationFetchUtc) >= durationFetchInterval)
                    {
                        // Stamped before the request starts, so a slow or failing fetch is not
                        // retried until 5 s have passed.
                        lastDurationFetchUtc = DateTime.UtcNow;
                        FireAndForget(async () => {
                            int? dur = await FetchTimerDuration();
                            if (dur.HasValue && dur.Value > 0)
                            {
                                // As in the prison path, the trigger is armed from the queue that
                                // OnTick drains on the game's script thread, not on this pool thread.
                                _mainThreadActions.Enqueue(() => {
                                    if (zoneTpTriggerUtc == DateTime.MaxValue)
                                    {
                                        // FetchTimerDuration adds 1 to the server value and this
                                        // subtracts it again. A server duration of 10 gives a 10 s
                                        // delay.
                                        int delaySeconds = Math.Max(0, dur.Value - 1);
                                        zoneTpTriggerUtc = DateTime.UtcNow.AddSeconds(delaySeconds);
                                        UI.Notification.PostTicker($"~y~Timer synchronisé : TP dans {delaySeconds}s", false, false);
                                    }
                                });
                            }
                        });
                    }
                }
                }
                else if (isInZone) { ResetZoneState(); FireAndForget(() => SendZoneLog("quitté")); }
            }
            catch (Exception ex) { LogErrorToFile(ex); ResetZoneState(); }
        }

        /// <summary>
        /// Distance is measured from the recorded entry point, not from the zone centre.
        /// </summary>
        private bool HasPlayerMovedSignificantly(Vector3 currentPosition) => currentPosition.DistanceTo(entryPosition) > 10.0f;


        /// <summary>
        /// Moves one state per tick. Pending waits for an unpaused, living, valid player.
        /// WaitingUnpause checks the pause again. Executing moves the player. Cooldown waits
        /// tpDelaySeconds before returning to Idle. At the earliest, the move happens on the third
        /// step after Pending. SetTpState from anywhere replaces the current state, so a new
        /// Pending during Cooldown starts over at once, and a death sets Idle and drops a queued
        /// teleport.
        /// </summary>
        private void TickTeleportStateMachine(Ped player)
        {
            try
            {
                switch (tpState)
                {
                    case TeleportState.Idle:
                        break;

                    case TeleportState.Pending:
                        // Action déclenchée ici depuis le timer de prison, on attend une frame valide pour ne pas cracher au sol
                        if (!Game.IsPaused && player != null && player.Exists() && !player.IsDead && player.Handle != 0)
                        {
                            SetTpState(TeleportState.WaitingUnpause, currentTpDestination);
                        }
                        break;

                    case TeleportState.WaitingUnpause:
                        // This return leaves the whole method. The state stays WaitingUnpause and
                        // is retried on the next tick.
                        if (Game.IsPaused) return; // Ne pas téléporter si le jeu s'est mis en pause entre temps
                        SetTpState(TeleportState.Executing, currentTpDestination);
                        break;

                    case TeleportState.Executing:
                        try
                        {
                            if (player != null && player.Exists() && !player.IsDead && player.Handle != 0)
                            {
                                // A zero destination falls back to the airport.
                                Vector3 tpDest = (currentTpDestination != Vector3.Zero) ? currentTpDestination : airportPosition;
                                // Asks the game to load collision at the target before the move.
                                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, tpDest.X, tpDest.Y, tpDest.Z);

                                // Places the player 0.5 m above the target point.
                                player.Position = tpDest + new Vector3(0f, 0f, 0.5f);
                                // Clearing police attention is deferred to the next alive tick
                                // through this flag.
                                shouldIgnorePoliceOnce = true;
                                UI.Notification.PostTicker("~g~Téléportation effectuée", false, false);

                                // SendTeleportLog returns a Task, so this call goes through the
                                // Func<Task> overload and the task is awaited on the pool thread.
                                FireAndForget(() => SendTeleportLog());
                            }
                        }
                        catch (Exception ex)
                        {
                            LogErrorToFile(ex);
                        }
                        finally
                        {
                            // Toujours passer en cooldown après Executing pour éviter un blocage d'état possible
                            SetTpState(TeleportState.Cooldown, Vector3.Zero);
                        }
                        break;

                    case TeleportState.Cooldown:
                        // With tpDelaySeconds at 2, Idle comes about 2 s after Executing. With 0,
                        // it comes on the next tick.
                        if ((DateTime.UtcNow - tpStateChangedUtc).TotalSeconds >= tpDelaySeconds)
                            SetTpState(TeleportState.Idle, Vector3.Zero);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogErrorToFile(ex);
                // Any failure outside Executing drops the machine to Idle, so it cannot remain in
                // a state that keeps failing.
                SetTpState(TeleportState.Idle, Vector3.Zero);
            }
        }

        /// <summary>
        /// Every state change also replaces the destination and restarts the Cooldown clock, which
        /// is why each step passes the destination along.
        /// </summary>
        private void SetTpState(TeleportState newState, Vector3 destination)
        {
            tpState = newState;
            currentTpDestination = destination;
            tpStateChangedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Clears entry, grace and both countdown fields together. DrawLocalChiliadTimer stops
        /// drawing, and an armed local or online countdown cannot fire later.
        /// </summary>
        private void ResetZoneState()
        {
            isInZone = false; entryPosition = Vector3.Zero; zoneEnterTimeUtc = null; 
            zoneTpTriggerUtc = DateTime.MaxValue;
            localChiliadTimerEndUtc = DateTime.MaxValue;
            isLocalChiliadTimerActive = false;
        }

        /// <summary>
        /// Also removes the invincibility granted for the sentence, and clears the saved return
        /// position so the next sentence saves a fresh one.
        /// </summary>
        private void ResetPrisonState()
        {
            var player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                player.IsInvincible = false;
            }

            isInPrisonZone = false;
            prisonEnterTimeUtc = null;
            prisonTpTriggerUtc = DateTime.MaxValue;
            prisonReturnPosition = Vector3.Zero;
        }

        /// <summary>
        /// Called on every alive tick. After one second inside the 80 m yard sphere with a sentence
        /// armed, it keeps police off, makes the player invincible, and silences the alarm. When
        /// the sentence ends it queues a teleport to the saved position. It also syncs a sentence
        /// from the server every 5 s and pulls the player back on escape. A player outside the
        /// sphere with no sentence is only checked for leftover invincibility.
        /// </summary>
        private void HandlePrisonLogic(Ped player)
        {
            try
            {
                // Si dans le rayon de la Cour de Prison
                float distToPrison = player.Position.DistanceTo(prisonYardPosition);
                bool inPrison = distToPrison <= prisonRadius;

                if (inPrison)
                {
                    if (!isInPrisonZone)
                    {
                        isInPrisonZone = true;
                        prisonEnterTimeUtc = DateTime.UtcNow;
                    }

                    // One-second grace after entering, as with the zone. The instant teleport into
                    // the yard registers as an entry on the next tick.
                    if (prisonEnterTimeUtc.HasValue && (DateTime.UtcNow - prisonEnterTimeUtc.Value).TotalSeconds >= 1)
                    {
                        // Le joueur est bien à l'intérieur de la prison
                        if (prisonTpTriggerUtc != DateTime.MaxValue)
                        {
                            // Truncated whole seconds, so 0.9 s left counts as 0 and release can
                            // come up to a second early.
                            int remaining = (int)(prisonTpTriggerUtc - DateTime.UtcNow).TotalSeconds;

                            // Police Très Très Incroyablement Ignorée
                            SetPoliceIgnored(true);

                            player.IsInvincible = true;

                            // Arrêt de l'alarme de la prison
                            Function.Call(Hash.STOP_ALARM, "PRISON_ALARM", true);

                            if (remaining <= 0)
                            {
                                prisonTpTriggerUtc = DateTime.MaxValue;

                                // Destination soit sauvegardée, soit Airport par défaut
                                Vector3 dest = (prisonReturnPosition != Vector3.Zero) ? prisonReturnPosition : airportPosition;
                                // Queued through the state machine, so the player leaves the yard
                                // a few ticks later. The trigger is already cleared, so the escape
                                // check below does not pull them back.
                                SetTpState(TeleportState.Pending, dest);
                                UI.Notification.PostTicker("~g~Libération: retour dernière position", false, false);

                                ResetPrisonState();
                            }
                            else
                            {
                                // Action désactivée
                                SetPoliceIgnored(true);
                                // Keeps the wanted level at zero on every tick of the sentence.
                                Game.Player.WantedLevel = 0;
                            }
                        }

                        // Requête API toutes les X secondes pour synchroniser le temps de sentence avec le serveur
                        if ((DateTime.UtcNow - lastPrisonFetchUtc) >= durationFetchInterval)
                        {
                            lastPrisonFetchUtc = DateTime.UtcNow;
                            // Uses the same server timer as the zone, and runs whatever
                            // useLocalMode is. Standing in the yard for a second with no sentence
                            // can therefore start one.
                            FireAndForget(async () => {
                                int? serverTime = await FetchTimerDuration();
                                if (serverTime.HasValue && serverTime.Value > 0)
                                {
                                    _mainThreadActions.Enqueue(() => {
                                        // On ne réinitialise le compteur de fin que s'il n'a pas déjà été armé par le F7/F8
                                        if (prisonTpTriggerUtc == DateTime.MaxValue)
                                        {
                                            // Same arithmetic as the zone. A server value of 30
                                            // fetches as 31 and gives a 30 s sentence.
                                            int delaySeconds = Math.Max(0, serverTime.Value - 1);
                                            prisonTpTriggerUtc = DateTime.UtcNow.AddSeconds(delaySeconds);
                                        }
                                    });
                                }
                            });
                        }
                    }
                }
                else
                {
                    // Sortir de la prison
                    isInPrisonZone = false;
                    // Leaving clears only the grace timer. An armed sentence stays, and the block
                    // below pulls the player back.
                    prisonEnterTimeUtc = null;
                }

                // Forcer TP retour à la cour si le joueur essaie de s'enfuir
                // UNIQUEMENT si la peine est encore en cours de décompte
                if (prisonTpTriggerUtc != DateTime.MaxValue && distToPrison > prisonRadius)
                {
                    // The move is instant, without the state machine, and also resets the heading
                    // to 0.
                    Function.Call(Hash.REQUEST_COLLISION_AT_COORD, prisonYardPosition.X, prisonYardPosition.Y, prisonYardPosition.Z);
                    player.Position = prisonYardPosition + new Vector3(0f, 0f, 0.5f);
                    Function.Call(Hash.SET_ENTITY_HEADING, player, 0f);
                    SetPoliceIgnored(true);
                    UI.Notification.PostTicker("~r~Évasion bloquée. Retour à la cour.", false, false);
                }

                // Retirer l'invincibilité si en prison mais que la sentence est écoulée (temps dépassé côté Web)
                if (prisonTpTriggerUtc == DateTime.MaxValue && player.IsInvincible)
                {
                    // Runs whenever no sentence is armed, whether the player is in the yard or
                    // not.
                    player.IsInvincible = false;
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// A positive value starts a sentence with an immediate move to the yard, or extends one
        /// already running. A negative value shortens a running sentence and does nothing
        /// otherwise. With AdjustSeconds 10, pressing F7, F7, F8 leaves about 10 s.
        /// </summary>
        private void TriggerPrisonSequence(int seconds)
        {
            var player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                UI.Notification.PostTicker("~r~Erreur: Joueur indisponible. Ordre annulé.", false, false);
                return;
            }

            try
            {
                if (seconds > 0)
                {
                    // Lancement de peine (F7)
                    if (prisonTpTriggerUtc == DateTime.MaxValue)
                    {
                        // SAUVEGARDE LA POSITION ACTUELLE avant de repartir en prison
                        if (prisonReturnPosition == Vector3.Zero)
                        {
                            // Saved only if nothing is stored, so it keeps the spot from before
                            // the first sentence. ResetPrisonState zeroes it at release.
                            prisonReturnPosition = player.Position;
                        }

                        // TP Instantané vers Bolingbroke - SANS WaitingUnpause pour éviter le cumul de délais
                        Function.Call(Hash.REQUEST_COLLISION_AT_COORD, prisonYardPosition.X, prisonYardPosition.Y, prisonYardPosition.Z);
                        // The player is made invincible before the move, and the move is done here
                        // directly rather than queued.
                        player.IsInvincible = true;
                        player.Position = prisonYardPosition + new Vector3(0f, 0f, 0.5f);
                        Function.Call(Hash.SET_ENTITY_HEADING, player, 0f);
                        SetPoliceIgnored(true);
                        
                        // With AdjustSeconds 10, release comes about 10 s from now, and each
                        // further F7 adds 10.
                        prisonTpTriggerUtc = DateTime.UtcNow.AddSeconds(seconds);
                        UI.Notification.PostTicker($"~r~Prison démarrée: {seconds}s (Retour sauvé)", false, false);
                    }
                    else
                    {
                        // Déjà en prison: on ajoute simplement du temps
                        prisonTpTriggerUtc = prisonTpTriggerUtc.AddSeconds(seconds);
                        UI.Notification.PostTicker($"~b~Prison: +{seconds}s ajouté", false, false);
                    }
                }
                else if (seconds < 0)
                {
                    // Retrait de peine (F8)
                    if (prisonTpTriggerUtc != DateTime.MaxValue)
                    {
                        // This can move the end into the past. HandlePrisonLogic then releases the
                        // player on its next check once they have been in the yard for a second.
                        prisonTpTriggerUtc = prisonTpTriggerUtc.AddSeconds(seconds); // Effectue -10s
                        UI.Notification.PostTicker($"~r~Prison: {seconds}s retiré", false, false);
                    }
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        private void StopPrisonSequence()
        {
            prisonTpTriggerUtc = DateTime.MaxValue;
            
            // RETOUR AUTOMATIQUE à la position sauvée avant prison
            Vector3 dest = (prisonReturnPosition != Vector3.Zero) ? prisonReturnPosition : airportPosition;
            SetTpState(TeleportState.Pending, dest);
            ResetPrisonState();
            UI.Notification.PostTicker("~g~Prison annulée: Retour", false, false);
        }

        /// <summary>
        /// Handles a released key. Nothing happens while the token is reported expired. The menu
        /// key toggles the menu, and while it is open the menu consumes every key. Otherwise
        /// Shift+R, prison, dance and mode keys are tried in one else-if chain, and in local mode
        /// the win keys are then checked separately, so a key bound to both an earlier action and a
        /// win action triggers both.
        /// </summary>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (!isTokenValid) return;
            
            // --- MODE MENU ADMIN ---
            if (e.KeyCode == menuKey)
            {
                isMenuOpen = !isMenuOpen;
                // Blocks controls at once on opening. OnTick repeats this every frame while the
                // menu stays open.
                if (isMenuOpen) Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
                return;
            }

            // The arrow keys apply these floors: goal, multiplier, bonus step, bonus duration and
            // zone time at 1, deaths and TP delay at 0. Wins have no floor. Bonus duration moves
            // in steps of 5 s and everything else in steps of 1.
            if (isMenuOpen)
            {
                // Navigation dans le menu
                int totalOptions = 18; 
                // Wraps both ways: Up from 0 goes to 17, and Down from 17 goes to 0.
                if (e.KeyCode == Keys.Up) menuIndex = (menuIndex - 1 + totalOptions) % totalOptions;
                else if (e.KeyCode == Keys.Down) menuIndex = (menuIndex + 1) % totalOptions;
                else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
                {
                    // Actions rapides par fleches
                    if (menuIndex == 0) isDuoMode = !isDuoMode;
                    else if (menuIndex == 1) currentDuoIndex = (currentDuoIndex == 0) ? 1 : 0;
                    else if (menuIndex == 2) CurrentDuoWins += (e.KeyCode == Keys.Right) ? 1 : -1;
                    else if (menuIndex == 3) CurrentDuoGoal = Math.Max(1, CurrentDuoGoal + ((e.KeyCode == Keys.Right) ? 1 : -1));
                    else if (menuIndex == 4) currentMultiplier = Math.Max(1, currentMultiplier + ((e.KeyCode == Keys.Right) ? 1 : -1));
                    else if (menuIndex == 5) { /* Label géré par Entrée en raison du clavier de saisie */ }
                    else if (menuIndex == 6) showSpeed = !showSpeed;
                    else if (menuIndex == 7) showChiliad = !showChiliad;
                    else if (menuIndex == 8) showLocalDeaths = !showLocalDeaths;
                    else if (menuIndex == 9)
                    {
                        // Si Flèche Droite: +1, Si Flèche Gauche: -1
                        if (e.KeyCode == Keys.Right) localDeaths++;
                        else localDeaths = Math.Max(0, localDeaths - 1);
                    }
                    else if (menuIndex == 10) bonusMultiplierStep = Math.Max(1, bonusMultiplierStep + ((e.KeyCode == Keys.Right) ? 1 : -1));
                    else if (menuIndex == 11) bonusDurationSeconds = Math.Max(1, bonusDurationSeconds + ((e.KeyCode == Keys.Right) ? 5 : -5));
                    else if (menuIndex == 12) tpDelaySeconds = Math.Max(0, tpDelaySeconds + ((e.KeyCode == Keys.Right) ? 1 : -1));
                    else if (menuIndex == 13) zoneDurationSeconds = Math.Max(1, zoneDurationSeconds + ((e.KeyCode == Keys.Right) ? 1 : -1));
                    else if (menuIndex == 14) useMultiplierInZone = !useMultiplierInZone;
                    else if (menuIndex == 15) zoneTriggersBonus = !zoneTriggersBonus;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    // Actions sur Entrée (Input ou Exec)
                    if (menuIndex == 2) // Edition Win Actuel
                    {
                        // Opens the game's text box prefilled with the current value and limited
                        // to 10 characters. Input that does not parse as an int leaves the value
                        // unchanged.
                        string val = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, CurrentDuoWins.ToString(), 10);
                        if (int.TryParse(val, out int res)) CurrentDuoWins = res;
                    }
                    else if (menuIndex == 3) // Edition Objectif
                    {
                        string val = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, CurrentDuoGoal.ToString(), 10);
                        // A typed goal below 1 is raised to 1.
                        if (int.TryParse(val, out int res)) CurrentDuoGoal = Math.Max(1, res);
                    }
                    else if (menuIndex == 5) // Edition Label choisi / duo
                    {
                        string val = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, CurrentDuoLabel, 10);
                        // Empty input keeps the current label. A new label is upper-cased.
                        if (!string.IsNullOrEmpty(val)) CurrentDuoLabel = val.ToUpper();
                    }
                    else if (menuIndex == 9) // Edition Nombre Morts
                    {
                        string val = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, localDeaths.ToString(), 10);
                        if (int.TryParse(val, out int res))
                        {
                            // Editing the count also switches the deaths line back on.
                            localDeaths = Math.Max(0, res);
                            showLocalDeaths = true;
                        }
                    }
                    else
                    {
                        // Enter on any row other than 2, 3, 5 and 9 closes the menu, whether or
                        // not that row has an Enter action.
                        if (menuIndex == 16) // RELOAD CONFIG
                        {
                            LoadScriptSettings();
                            UI.Notification.PostTicker("~g~Configuration rechargée !", false, false);
                        }
                        else if (menuIndex == 17) // RÉINITIALISER TOUT
                        {
                            // === Remettre TOUT à zéro ===
                            localWins = 0;
                            // Restores the listed counters and settings to their defaults. Key
                            // bindings, colours, isDuoMode, currentDuoIndex, useLocalMode, and any
                            // prison, dance or zone timer keep their values.
                            localWins2 = 0;
                            localDeaths = 0;
                            localWinGoal = 30;
                            localWinGoal2 = 30;
                            currentMultiplier = 1;
                            winLabel = "WIN";
                            winLabel2 = "WIN";
                            showSpeed = true;
                            showChiliad = true;
                            showLocalDeaths = true;
                            bonusMultiplierStep = 2;
                            bonusDurationSeconds = 30;
                            tpDelaySeconds = 2;
                            zoneDurationSeconds = 12;
                            useMultiplierInZone = true;
                            zoneTriggersBonus = false;
                            bonusEndTimeUtc = DateTime.MaxValue;
                        }
                        isMenuOpen = false; // Fermer après validation
                    }
                }
                // Keys pressed while the menu is open never reach the hotkeys below.
                return; // On bloque les autres touches si menu ouvert
            }

            try
            {
                // Checked before the configurable keys, so Shift+R never reaches the rest of this
                // chain.
                if (e.KeyCode == Keys.R && e.Shift) // Shift+R pour recharger la config
                {
                    LoadScriptSettings();
                    UI.Notification.PostTicker("~g~Configuration rechargée (Hotkeys) !", false, false);
                }
                else if (e.KeyCode == addPrisonTimeKey)
                {
                    TriggerPrisonSequence(prisonAdjustSeconds); // AJOUTE du temps
                }
                else if (e.KeyCode == subPrisonTimeKey)
                {
                    // F8 is ignored when no sentence runs, so it cannot start one with a negative
                    // time.
                    if (prisonTpTriggerUtc != DateTime.MaxValue)
                    {
                        TriggerPrisonSequence(-prisonAdjustSeconds); // RETIRE du temps
                    }
                }
                else if (e.KeyCode == danceKey)
                {
                    TriggerDanceSequence(danceDurationSeconds);
                }
                else if (e.KeyCode == toggleDuoModeKey)
                {
                    isDuoMode = !isDuoMode;
                    string modeStr = isDuoMode ? "~p~DUO (Double Affichage)" : "~o~SOLO (Simple Affichage)";
                    UI.Notification.PostTicker($"Mode : {modeStr}", false, false);
                }
                else if (e.KeyCode == toggleDuoKey)
                {
                    currentDuoIndex = (currentDuoIndex == 0) ? 1 : 0;
                    string activeWin = currentDuoIndex == 0 ? "WIN 1" : "WIN 2";
                    UI.Notification.PostTicker($"Joueur actif : ~y~{activeWin}", false, false);
                }
                else if (e.KeyCode == toggleModeKey)
                {
                    useLocalMode = !useLocalMode;
                    string modeStr = useLocalMode ? "~g~LOCAL" : "~b~DORVETOR WEB";
                    UI.Notification.PostTicker($"Mode switch: {modeStr}", false, false);
                }

                // Evaluated after the chain above, so useLocalMode is already toggled if that key
                // was just pressed.
                if (useLocalMode)
                {
                    bool hasBonus = bonusEndTimeUtc != DateTime.MaxValue && DateTime.UtcNow < bonusEndTimeUtc;
                    int add = hasBonus ? currentMultiplier : 1;

                    if (e.KeyCode == addWin1Key)
                    {
                        CurrentDuoWins += add;
                        UI.Notification.PostTicker($"~g~Win +{add}" + (hasBonus ? $" (X{currentMultiplier})" : ""), false, false);
                    }
                    else if (e.KeyCode == addWin5Key)
                    {
                        CurrentDuoWins += (5 * add);
                        UI.Notification.PostTicker($"~g~Win +{(5 * add)}" + (hasBonus ? $" (X{currentMultiplier})" : ""), false, false);
                    }
                    else if (e.KeyCode == addWin10Key)
                    {
                        CurrentDuoWins += (10 * add);
                        UI.Notification.PostTicker($"~g~Win +{(10 * add)}" + (hasBonus ? $" (X{currentMultiplier})" : ""), false, false);
                    }
                    else if (e.KeyCode == subWin1Key)
                    {
                        // Wins can go negative, and GetDuoColorCode then draws them in red.
                        CurrentDuoWins -= 1;
                        UI.Notification.PostTicker("~r~Win -1", false, false);
                    }
                    else if (e.KeyCode == subWin5Key)
                    {
                        CurrentDuoWins -= 5;
                        UI.Notification.PostTicker("~r~Win -5", false, false);
                    }
                    else if (e.KeyCode == subWin10Key)
                    {
                        CurrentDuoWins -= 10;
                        UI.Notification.PostTicker("~r~Win -10", false, false);
                    }
                    else if (e.KeyCode == addGoalKey)
                    {
                        // The goal has no upper limit. Subtracting floors it at 1, so 5 − 10 gives
                        // 1.
                        CurrentDuoGoal += 10;
                        UI.Notification.PostTicker($"~b~Objectif : {CurrentDuoGoal} Wins", false, false);
                    }
                    else if (e.KeyCode == subGoalKey)
                    {
                        CurrentDuoGoal = Math.Max(1, CurrentDuoGoal - 10);
                        UI.Notification.PostTicker($"~o~Objectif réduit : {CurrentDuoGoal} Wins", false, false);
                    }
                    else if (e.KeyCode == resetSessionKey)
                    {
                        // Only the active duo's wins are zeroed. The bonus timer ends, but
                        // currentMultiplier keeps its value until the next TriggerBonus.
                        CurrentDuoWins = 0;
                        bonusEndTimeUtc = DateTime.MaxValue;
                        UI.Notification.PostTicker("~w~Session réinitialisée (Wins à 0)", false, false);
                    }
                    else if (e.KeyCode == toggleBonusKey)
                    {
                        TriggerBonus();
                    }
                    else if (e.KeyCode == subBonusKey)
                    {
                        if (bonusEndTimeUtc != DateTime.MaxValue && DateTime.UtcNow < bonusEndTimeUtc)
                        {
                            // On retire la durée d'un palier et un palier (ex: X10 -> X8)
                            bonusEndTimeUtc = bonusEndTimeUtc.AddSeconds(-bonusDurationSeconds);
                            // With step 2 and 30 s, X6 with 70 s left becomes X4 with 40 s. X2
                            // with 20 s left passes its end time and the bonus finishes at X1.
                            currentMultiplier = Math.Max(bonusMultiplierStep, currentMultiplier - bonusMultiplierStep);
                            
                            // Si temps fini, on nettoie
                            if (bonusEndTimeUtc <= DateTime.UtcNow)
                            {
                                bonusEndTimeUtc = DateTime.MaxValue;
                                currentMultiplier = 1;
                                UI.Notification.PostTicker("~s~Bonus Terminé", false, false);
                            }
                            else
                            {
                                int total = (int)(bonusEndTimeUtc - DateTime.UtcNow).TotalSeconds;
                                UI.Notification.PostTicker($"~o~Bonus Réduit: -{bonusDurationSeconds}s (X{currentMultiplier}, Total: {total}s)", false, false);
                            }
                        }
                    }
                    else if (e.KeyCode == addTimerKey)
                    {
                        // 1. On nettoie TOUT (Timer + Zone) pour éviter les bugs
                        isLocalChiliadTimerActive = false;
                        localChiliadTimerEndUtc = DateTime.MaxValue;
                        // ResetZoneState also clears the two timer fields above, as well as the
                        // zone entry.
                        ResetZoneState(); 

                        // 2. On donne la Win(s)
                        CurrentDuoWins += add;
                        
                        // 3. On initie le départ instantané
                        var player = GTA.Game.Player.Character;
                        if (player != null && player.Exists())
                        {
                            // The teleport is queued only when a player ped exists. The win is
                            // granted either way.
                            SetTpState(TeleportState.Pending, airportPosition);
                        }

                        UI.Notification.PostTicker($"~g~WIN VALIDÉE ! ~w~(+{add} Win + TP)", false, false);
                    }
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Every call in this class passes true. It clears the wanted level through both the
        /// property and the native, then tells police to ignore the player and the ped to ignore
        /// low-priority shocking events.
        /// </summary>
        private void SetPoliceIgnored(bool ignore)
        {
            try
            {
                Game.Player.WantedLevel = 0;
                Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player);
                Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, ignore);
                
                var player = Game.Player.Character;
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.SET_IGNORE_LOW_PRIORITY_SHOCKING_EVENTS, player, ignore);
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Blocks its pool thread on PostAsync for up to 10 s through the token source, so it is
        /// always run through FireAndForget. The response status is not checked. Only exceptions
        /// are logged.
        /// </summary>
        private void SendDeathCount()
        {
            try
            {
                if (isDisposed) return;
                // Serializes to a JSON object with token and deathCount. The value sent is the
                // running total, not a delta.
                var payload = new { token, deathCount };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    httpClient.PostAsync($"{ServerUrl}/update-death", content, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Posts a short zone or death event. The callers send "entré", "quitté" or "mort".
        /// </summary>
        private void SendZoneLog(string message)
        {
            try
            {
                if (isDisposed) return;
                var payload = new { token, message };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    httpClient.PostAsync($"{ServerUrl}/api/log-zone", content, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Awaited rather than blocked on. The request is bounded by the client's 30-second
        /// Timeout.
        /// </summary>
        private async Task SendTeleportLog()
        {
            try
            {
                if (isDisposed) return;
                var payload = new { token, message = "teleport" };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    await httpClient.PostAsync($"{ServerUrl}/api/log-teleport", content).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Returns the server's timer.duration plus one second, or null on a non-success response,
        /// a missing or non-integer duration, or any exception. For example, a duration of 10
        /// returns 11, which the zone and prison callers turn back into a 10 s delay. As a side
        /// effect it updates isTokenValid from the server's "expired" field.
        /// </summary>
        private async Task<int?> FetchTimerDuration()
        {
            try
            {
                if (isDisposed) return null;
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    // The token travels in the query string.
                    var response = await httpClient.GetAsync($"{ServerUrl}/api/clientData?token={token}", cts.Token).ConfigureAwait(false);
                
                // A non-success response returns before isTokenValid is touched, so a server error
                // keeps the last known validity.
                if (!response.IsSuccessStatusCode) return null;
                
                string jsonStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                dynamic data = JsonConvert.DeserializeObject(jsonStr);

                // Written from a pool thread, while OnKeyUp reads it on the script thread.
                if (data?.expired != null) isTokenValid = !(bool)data.expired;

                try
                {
                    // Lire la durée dans timer.duration
                    if (data?.timer?.duration == null) return null;

                    int baseVal = 0;
                    // Through dynamic, Json.NET hands back the number as a JValue, so the usual
                    // path is the string branch, which parses its text. A value that is not a
                    // whole number yields null.
                    if (data.timer.duration is long) baseVal = (int)(long)data.timer.duration;
                    else if (data.timer.duration is int) baseVal = (int)data.timer.duration;
                    else if (int.TryParse(data.timer.duration.ToString(), out int parsed)) baseVal = parsed;
                    else return null;

                    // On ajoute +1s à la durée renvoyée par l'API
                    return baseVal + 1;
                }
                catch { return null; }
                }
            }
            catch (Exception ex) { 
                LogErrorToFile(ex); 
                return null; 
            }
        }

        /// <summary>
        /// Pulls the player out of any vehicle, then starts or extends the dance timer.
        /// HandleDanceLogic does the per-frame work.
        /// </summary>
        private void TriggerDanceSequence(int seconds)
        {
            var player = Game.Player.Character;
            if (player == null || !player.Exists()) return;

            // Si dans véhicule, on sort d'abord
            if (player.IsInVehicle())
            {
                player.Task.ClearAllImmediately();
                Function.Call(Hash.TASK_LEAVE_VEHICLE, player, player.CurrentVehicle, 16);
            }

            // A new or expired dance starts now. A running one is extended, so two 15 s presses in
            // a row leave about 30 s.
            if (danceEndTimeUtc == DateTime.MaxValue || DateTime.UtcNow > danceEndTimeUtc)
            {
                danceEndTimeUtc = DateTime.UtcNow.AddSeconds(seconds);
            }
            else
            {
                danceEndTimeUtc = danceEndTimeUtc.AddSeconds(seconds);
            }
            // Truncated whole seconds, as with the bonus total.
            int total = (int)(danceEndTimeUtc - DateTime.UtcNow).TotalSeconds;
            UI.Notification.PostTicker($"~p~C'est l'heure de danser ! +{seconds}s (Total: {total}s)", false, false);
        }

        /// <summary>
        /// Runs on every alive tick. It ends the dance when its time is up, and otherwise blocks
        /// controls this frame and keeps the dance animation playing.
        /// </summary>
        private void HandleDanceLogic(Ped player)
        {
            if (danceEndTimeUtc == DateTime.MaxValue) return;

            // ClearAll ends the looping animation that TASK_PLAY_ANIM started.
            if (DateTime.UtcNow >= danceEndTimeUtc)
            {
                danceEndTimeUtc = DateTime.MaxValue;
                player.Task.ClearAll();
                UI.Notification.PostTicker("~g~Fin de la danse", false, false);
                return;
            }

            // Désactiver contrôles
            Game.DisableAllControlsThisFrame();

            // Chargement anim
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, DanceDict))
            {
                // Requested on each tick until loaded. The animation starts on the first tick the
                // dictionary reports as loaded.
                Function.Call(Hash.REQUEST_ANIM_DICT, DanceDict);
            }
            else
            {
                // Jouer anim si pas déjà en train
                if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, player, DanceDict, DanceAnim, 3))
                {
                    // FLAG 1 = Repeat (Loop manuel)
                    Function.Call(Hash.TASK_PLAY_ANIM, player, DanceDict, DanceAnim, 8.0f, -8.0f, -1, 1, 0, false, false, false);
                }
            }
        }
                /// <summary>
                /// Reads every value the server needs from the ped on the script thread and returns
                /// them as plain data, so SendFullPlayerData never touches game objects.
                /// </summary>
                private PlayerSnapshot BuildPlayerSnapshot(Ped player, Vector3 pos)
        {
            float health = player.Health;
            // MaxHealth is floored at 100 and the divisor at 1, so the division is defined. Health
            // 150 of 200 gives 75.0, and the result is capped at 100.
            float maxHealth = Math.Max(player.MaxHealth, 100);
            float healthPercent = Math.Min(100f, (health / Math.Max(1f, maxHealth)) * 100f);

            int prisonRemaining = 0;
            if (prisonTpTriggerUtc != DateTime.MaxValue)
            {
                // Clamped at 0, the same as the HUD countdown.
                prisonRemaining = Math.Max(0, (int)(prisonTpTriggerUtc - DateTime.UtcNow).TotalSeconds);
            }

            // x and y are sent unrounded and z to 2 decimals. A distance of 4521 m is sent as 4.52
            // km. Speed is in whole km/h.
            return new PlayerSnapshot
            {
                token = token,
                x = pos.X,
                y = pos.Y,
                z = (float)Math.Round(pos.Z, 2),
                healthPercent = (float)Math.Round(healthPercent, 1),
                distanceToChiliadKm = (float)Math.Round(pos.DistanceTo(mtChiliadCenter) / 1000d, 2),
                mode = player.IsInVehicle() ? "voiture" : "pied",
                wanted = Game.Player?.WantedLevel ?? 0,
                speed = (int)Math.Round(player.Velocity.Length() * 3.6f),
                prisonTime = prisonRemaining,
                isInPrison = prisonTpTriggerUtc != DateTime.MaxValue,
                isLocalMode = useLocalMode
            };
        }

        /// <summary>
        /// Uses Json.NET default settings, so the JSON keys are the PlayerSnapshot property names
        /// exactly as written. The response status is not checked.
        /// </summary>
        private void SendFullPlayerData(PlayerSnapshot data)
        {
            try
            {
                if (isDisposed) return;
                string jsonString = JsonConvert.SerializeObject(data);
                var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    // Blocks the pool thread, bounded by the client's 30-second Timeout.
                    httpClient.PostAsync($"{ServerUrl}/api/player-status", content).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// Runs a blocking action on the thread pool so the tick is not held up. Exceptions inside
        /// it are logged, not rethrown, and the returned task is dropped.
        /// </summary>
        private void FireAndForget(Action action)
        {
            try
            {
                Task.Run(() =>
                {
                    try { action(); }
                    catch (Exception ex) { LogErrorToFile(ex); }
                });
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        /// <summary>
        /// The Task-returning variant. The lambda awaits the action, so exceptions thrown after its
        /// first await are logged here too.
        /// </summary>
        private void FireAndForget(Func<Task> actionAsync)
        {
            try
            {
                Task.Run(async () =>
                {
                    try { await actionAsync().ConfigureAwait(false); }
                    catch (Exception ex) { LogErrorToFile(ex); }
                });
            }
            catch (Exception ex) { LogErrorToFile(ex); }
        }

        // Classe de payload JSON
        private sealed class PlayerSnapshot
        {
            /// <summary>
            /// The lower-case property names are the JSON field names the server receives.
            /// </summary>
            public string token { get; set; }
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
            public float healthPercent { get; set; }
            public float distanceToChiliadKm { get; set; }
            /// <summary>
            /// Either "voiture" or "pied", depending on whether the ped is in a vehicle.
            /// </summary>
            public string mode { get; set; }
            public int wanted { get; set; }
            public int speed { get; set; }
            /// <summary>
            /// Whole seconds left on the sentence, 0 when there is none.
            /// </summary>
            public int prisonTime { get; set; }
            public bool isInPrison { get; set; }
            public bool isLocalMode { get; set; }
        }
    }
}
