// The host's part for trying the mod and ThreaderLib here: it loads the mod as the game would, then draws
// the colonist bar, works the settings screen, or runs tasks on ThreaderLib's Threader.
using System.Diagnostics;
using System.Globalization;
using RimWorld;
using RimWorld.Planet;
using SettingsHelper;
using ThreaderLib;
using UnityEngine;
using Verse;
using Verse.AI;

// Printed under the error message whenever a command's arguments fail to parse or name something
// unknown. The process then exits with 2.
const string Usage = "usage: bar [--world] [Name:mood[:state,...]]... | settings [click LABEL]... [pick LABEL=#RRGGBB]... [slide F] | threader TASKS MAXTHREADS";
var inv = CultureInfo.InvariantCulture;
try
{
    switch (args.FirstOrDefault())
    {
        case "bar": Bar(args.Skip(1).ToList()); break;
        case "settings": Settings(args.Skip(1).ToList()); break;
        // A missing count raises IndexOutOfRangeException and a non-number raises FormatException.
        // Both reach the catch below as usage errors.
        case "threader": RunThreader(int.Parse(args[1]), int.Parse(args[2])); break;
        default: throw new ArgumentException("no command");
    }
    // Exit code 0 means success; the catch below returns 2 for a usage error.
    return 0;
}
catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
{
    // A float.Parse of a missing state value throws ArgumentNullException, which is an
    // ArgumentException, so it lands here too. Other exception types are not caught.
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine(Usage);
    return 2;
}

void StartMod()
{
    // GameHost.Start makes this the config folder. It then searches upward from the program's
    // folder for the mod folder and loads the ColoredMoodBar11 assembly by name.
    var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ColoredMoodBar");
    GameHost.Start("002_ColoredMoodBar11", "ColoredMoodBar11", config);
    // Prints what the mod logged while loading and while its startup constructors ran.
    Log.Messages.ForEach(m => Console.WriteLine("log: " + m));
    Console.WriteLine("config folder: " + config);
}

void Bar(List<string> colony)
{
    // List.Remove returns whether "--world" was present, so one call both sets the world-view flag
    // and drops the flag from the pawn list.
    WorldRendererUtility.WorldRenderedNow = colony.Remove("--world");
    // With no pawns given, four sample colonists cover the main states: low mood, drafted and
    // selected, ill and cold, and asleep and bleeding.
    if (colony.Count == 0)
        colony = new List<string> { "Alice:0.1", "Bert:0.5:drafted,selected", "Cora:0.8:ill=0.5/0.6,cold=3", "Dan:0.95:asleep,bleeding=5000" };
    // The map must exist before MakePawn runs, because MakePawn puts each pawn on Find.CurrentMap.
    // The i + 1 gives ids starting at 1.
    Find.CurrentMap = new Map();
    GenDate.DaysPassed = 2;
    var pawns = colony.Select((arg, i) => MakePawn(arg, i + 1)).ToList();
    StartMod();
    // The bar's cache starts empty, so adding entries makes the first ColonistBarOnGUI recache,
    // calling Notify_RecachedEntries, before it draws each entry.
    Find.ColonistBar.Entries.AddRange(pawns);
    // Clears what loading logged, so the printout holds only this bar draw.
    DrawLog.Entries.Clear();
    Find.ColonistBar.ColonistBarOnGUI();
    foreach (var drawn in DrawLog.Entries)
        Console.WriteLine(drawn.Kind == "Entry" ? $"== {drawn.Text} {drawn.Rect}" : "   " + drawn);
}

Pawn MakePawn(string arg, int id)
{
    // The fields are the name, the mood level as an invariant-culture float, and an optional comma
    // list of states, each either a word or key=value.
    var parts = arg.Split(':');
    // Ids from 1 space the pawns 10 cells apart in x: id 2 stands at (20, 0, 10).
    var pawn = new Pawn { LabelShortCap = parts[0], thingIDNumber = id, Map = Find.CurrentMap, Position = new IntVec3(10 * id, 0, 10) };
    // Mood is set before the states are applied, because the animal state then replaces the mood
    // need with null.
    pawn.needs.mood.CurLevel = float.Parse(parts[1], inv);
    var selected = false;
    foreach (var state in parts.Length > 2 ? parts[2].Split(',') : new string[0])
    {
        var key = state.Split('=')[0];
        // The value is everything after the first '=': bleeding=5000 gives key bleeding and value
        // 5000, and a bare state gives null.
        var value = state.Contains('=') ? state.Substring(key.Length + 1) : null;
        switch (key)
        {
            // A corpse is attached so that selecting a dead pawn selects its corpse.
            case "dead": pawn.Dead = true; pawn.Corpse = new Corpse(); break;
            case "drafted": pawn.Drafted = true; break;
            case "selected": selected = true; break;
            case "animal": pawn.RaceProps.Humanlike = false; pawn.needs.mood = null; break;
            case "offmap": pawn.Map = new Map(); break;
            case "caravan": pawn.Map = null; pawn.caravan = new Caravan(); break;
            case "formingcaravan": pawn.formingCaravan = true; break;
            case "asleep": pawn.CurJob = new Job(new JobDef { defName = "LayDown" }); pawn.jobs.curDriver.asleep = true; break;
            case "medical": pawn.bed = new Building_Bed { Medical = true }; break;
            case "mental": pawn.InMentalState = true; pawn.MentalStateDef = new MentalStateDef { label = "wandering" }; break;
            case "aggro": pawn.InMentalState = pawn.InAggroMentalState = true; pawn.MentalStateDef = new MentalStateDef { label = "berserk" }; break;
            case "fleeing": pawn.CurJob = new Job(JobDefOf.FleeAndCower); break;
            case "attacking": pawn.CurJob = new Job(JobDefOf.AttackMelee); break;
            case "idle": pawn.mindState.IsIdle = true; break;
            case "burning": pawn.burning = true; break;
            case "inspired": pawn.Inspired = true; pawn.InspirationDef = new InspirationDef { label = "inspired creativity" }; break;
            case "health": pawn.health.summaryHealth.SummaryHealthPercent = float.Parse(value, inv); break;
            case "ill":
                // ill=0.5/0.6 adds an immunizable flu with severity 0.5 and immunity 0.6.
                var ill = value.Split('/');
                pawn.health.hediffSet.hediffs.Add(new HediffWithComps
                {
                    def = new HediffDef { label = "flu", makesImmunity = true }, Severity = float.Parse(ill[0], inv),
                    comps = { new HediffComp_Immunizable { Immunity = float.Parse(ill[1], inv) } }
                });
                break;
            case "cold":
            case "hot":
                // The value is a TemperatureInjuryStage, matched case-insensitively by name or by
                // number: cold=3 and cold=serious both give stage index 3.
                pawn.health.hediffSet.hediffs.Add(new Hediff
                {
                    def = key == "cold" ? HediffDefOf.Hypothermia : HediffDefOf.Heatstroke,
                    CurStageIndex = (int)Enum.Parse<TemperatureInjuryStage>(value, true)
                });
                break;
            // The rate is chosen so that a day of 60000 ticks divided by it gives back the ticks
            // passed in. For example, bleeding=5000 gives a rate of 12, and 60000 / 12 is 5000.
            case "bleeding": pawn.health.hediffSet.BleedRateTotal = 60000f / int.Parse(value, inv); break;
            case "schedule":
                // Looks up a TimeAssignmentDefOf field by its exact name, e.g. schedule=Work. A
                // missing value searches for an empty name, finds nothing and also throws.
                pawn.timetable.CurrentAssignment = (TimeAssignmentDef)typeof(TimeAssignmentDefOf).GetField(value ?? "")?.GetValue(null)
                    ?? throw new ArgumentException("unknown schedule " + value);
                break;
            default: throw new ArgumentException("unknown state " + state);
        }
    }
    // Selection waits until all states are applied, because dead or caravan may come after
    // selected in the list. A caravan member is also selected on the world map.
    if (selected)
    {
        Find.Selector.SelectedObjects.Add(pawn.Dead ? pawn.Corpse : pawn);
        if (pawn.caravan != null) Find.WorldSelector.SelectedObjects.Add(pawn.caravan);
    }
    return pawn;
}

void Settings(List<string> inputs)
{
    StartMod();
    var window = new Dialog_ModSettings(LoadedModManager.GetMod<Mod>());
    Find.WindowStack.Add(window);
    var rows = window.DrawFrame();
    // Inputs are read as verb and argument pairs, and a trailing unpaired input is skipped.
    for (int i = 0; i + 1 < inputs.Count; i += 2)
    {
        var (verb, what) = (inputs[i], inputs[i + 1]);
        var label = verb == "pick" ? what.Split('=')[0] : what;
        // The slide verb ignores labels and moves the first Slider row. Other verbs take the first
        // non-Label row with that text, so a header of the same name is passed over.
        var row = verb == "slide" ? rows.First(r => r.Kind == "Slider")
            : rows.FirstOrDefault(r => r.Text == label && r.Kind != "Label") ?? throw new ArgumentException("no row labelled " + label);
        // Clicks the centre of the row, or for slide F a point F of the way across it: F 0.25 on a
        // row at x 0 with width 800 gives x 200.
        var x = verb == "slide" ? row.Rect.x + float.Parse(what, inv) * row.Rect.width : row.Rect.center.x;
        // Each click draws a new frame with a mouse-down at that point. The rows are refreshed
        // because a click can change the layout.
        rows = window.DrawFrame(new Vector2(x, row.Rect.center.y));
        if (verb == "pick")
        {
            // Each hex pair becomes a channel divided by 255: #FF8000 gives red 1, green 128/255
            // (about 0.502) and blue 0.
            var hex = what.Split('#')[1];
            // The newest picker is the one the click just opened.
            var picker = Find.WindowStack.Windows.OfType<Dialog_ColorPicker>().Last();
            picker.Color = new Color(Convert.ToInt32(hex.Substring(0, 2), 16) / 255f, Convert.ToInt32(hex.Substring(2, 2), 16) / 255f, Convert.ToInt32(hex.Substring(4, 2), 16) / 255f);
            picker.Accept();
            // Redrawn with no click so the rows show the accepted colour.
            rows = window.DrawFrame();
        }
    }
    foreach (var row in window.DrawFrame().Where(r => r.Kind != "ScrollView"))
        Console.WriteLine($"{row.Kind,-12} {row.Text} {row.Value}");
    // Closing writes the settings, so the file in the config folder holds the final values.
    window.Close();
    Console.WriteLine("saved to " + LoadedModManager.ConfigFolder);
}

void RunThreader(int tasks, int maxThreads)
{
    // Task i counts the primes below i × 200000, so later tasks take longer: 3 tasks get inputs
    // 200000, 400000 and 600000.
    var threader = new Threader(Enumerable.Range(1, tasks).Select(i => (IThreaderTask)new PrimeTask { Name = "primes below " + i * 200000, Input = i * 200000 }).ToList(), maxThreads);
    // Completion is then awaited by polling Complete every 10 ms.
    threader.Start();
    while (!threader.Complete) Thread.Sleep(10);
    foreach (var task in threader.Tasks)
        Console.WriteLine($"{task.Name}: {task.Output} in {task.MsTaken} ms");
    // Comparing MostAtOnce with MaxThreads shows whether the threader kept to its thread limit.
    Console.WriteLine($"most running at once: {PrimeTask.MostAtOnce} (MaxThreads {maxThreads})");
}

/// <summary>Counts the primes below its input.</summary>
class PrimeTask : IThreaderTask
{
    /// <summary>
    /// Counts the tasks currently inside StartTask across all instances. MostAtOnce keeps the
    /// highest count seen over the whole process.
    /// </summary>
    private static int running;
    public static int MostAtOnce;
    public object Input { get; set; }
    public object Output { get; set; }
    public long MsTaken { get; set; }
    public bool Running { get; set; }
    public bool Complete { get; set; }
    public string Name { get; set; }

    public void StartTask()
    {
        var watch = Stopwatch.StartNew();
        var now = Interlocked.Increment(ref running);
        // The compare and store run under a lock, so two tasks cannot both read the old maximum
        // and lose the larger count.
        lock (typeof(PrimeTask)) MostAtOnce = Math.Max(MostAtOnce, now);
        var below = (int)Input;
        var count = 0;
        for (var n = 2; n < below; n++)
        {
            var prime = true;
            // Trial division up to the square root, stopping at the first divisor. For 9, d = 2
            // leaves it prime and d = 3 divides it, so below 10 the count is 4 (2, 3, 5, 7).
            for (var d = 2; d * d <= n && prime; d++) prime = n % d != 0;
            if (prime) count++;
        }
        Output = count;
        MsTaken = watch.ElapsedMilliseconds;
        // The running count drops, and Output and MsTaken are set, before Complete, so a reader
        // that sees Complete finds the results filled in.
        Interlocked.Decrement(ref running);
        Complete = true;
        Running = false;
    }
}
