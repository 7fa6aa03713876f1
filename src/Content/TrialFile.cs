/*
 * Loads the campaign definitions from the JSON files in the mod's content folder and checks every
 * field, throwing a TrialFileException at the first problem. Load walks the folder's .json
 * children and parses each one with Parse. It reads each through ReadCampaign, ReadTrial and
 * ReadRun with their field helpers, then sorts the campaigns. ParseCampaign runs the same reading
 * on a string. Every reader passes down a location label, so each error names the file, the
 * campaign or trial, and the field. Static tables map exact, case-sensitive spellings to enum
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>
///     Reads the mod's campaign files out of the mod itself.
///     Every file under <see cref="Folder" /> is a campaign, so adding one is dropping its JSON in that
///     folder -- no code change, which is why nothing here names a trial.
///     Caught at load instead, so a typo cannot surface mid-run.
/// </summary>
public static class TrialFile
{
    /// <summary>Where a failure is attributed by the console.</summary>
    public const string LogTag = "ClimbTrials/Trials";

    /// <summary>The mod's campaign folder, held in Everest's content tree.</summary>
    public const string Folder = "ClimbTrials";

    /// <summary>
    ///     What a JSON number is allowed to be.
    ///     Celeste stores every entity id this mod writes as an <c>int</c>, so an out-of-range value is refused at load.
    /// </summary>
    private const double MaxMagnitude = 1e6;

    /// <summary>Every trial, grouped by campaign: by campaign order, ties broken by id.</summary>
    public static IReadOnlyList<Campaign> Load()
    {
        // A missing folder stops the whole load rather than yielding an empty list.
        if (!Everest.Content.TryGet(Folder, out ModAsset? folder))
            throw new TrialFileException($"The mod's campaign folder '{Folder}' is missing");

        List<(Campaign Campaign, int Order)> entries = [];
        // Children that are not .json files are skipped, and they do not count towards the
        // empty-folder check below.
        foreach (ModAsset asset in folder.Children)
            if (asset.PathVirtual.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // This strips the folder name and its separator to give the label used in errors;
                // for example "ClimbTrials/main.json" becomes "main.json".
                string file = asset.PathVirtual!.Substring(Folder.Length + 1);
                using JsonDocument document = Parse(asset.Data, file);
                // ReadCampaign copies every value out before the using disposes the document, so
                // nothing keeps a reference into it. The first bad file throws and aborts the load
                // of every campaign.
                entries.Add(ReadCampaign(document.RootElement, file));
            }

        // A folder whose only children are non-JSON files also lands here.
        if (entries.Count == 0)
            throw new TrialFileException($"Folder '{Folder}' holds no campaign file");

        // Campaigns without an "order" field count as 0. For example, ids "b" (0), "a" (0) and "c"
        // (-1) come out as c, a, b, with ties decided by ordinal id.
        List<Campaign> campaigns = entries.OrderBy(entry => entry.Order).ThenBy(entry => entry.Campaign.Id, StringComparer.Ordinal)
            .Select(entry => entry.Campaign).ToList();
        // This counts trials across all campaigns for the log line only.
        int trials = campaigns.Sum(campaign => campaign.Trials.Count);
        Logger.Info(LogTag, $"loaded {campaigns.Count} campaigns, {trials} trials");
        return campaigns;
    }

    /// <summary>Reads one campaign's text. The test seam: <see cref="Load" /> gets its text through Everest.</summary>
    public static Campaign ParseCampaign(string text, string source)
    {
        using JsonDocument document = Parse(Encoding.UTF8.GetBytes(text), source);
        // Only the campaign is returned; its order matters only when Load sorts several campaigns.
        return ReadCampaign(document.RootElement, source).Campaign;
    }

    /// <summary>
    /// JSON syntax errors become a TrialFileException labelled with the file. Default parse options
    /// reject comments and trailing commas.
    /// </summary>
    private static JsonDocument Parse(byte[] bytes, string file)
    {
        try
        {
            return JsonDocument.Parse(bytes);
        }
        catch (JsonException exception)
        {
            throw new TrialFileException($"{file}: not valid JSON, {exception.Message}");
        }
    }

    /// <summary>
    /// Returns the campaign together with its sort key, because Campaign itself does not carry the
    /// order.
    /// </summary>
    private static (Campaign Campaign, int Order) ReadCampaign(JsonElement element, string file)
    {
        Object(element, file);
        string id = String(element, "id", file);
        // Errors past this point name the campaign's id, which is why the id is read first.
        string campaign = $"{file}: campaign '{id}'";
        JsonElement values = Field(element, "trials", campaign);
        // A campaign with zero trials is refused, so every loaded campaign has at least one.
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() == 0)
            throw new TrialFileException($"{campaign}, field 'trials': expected a non-empty array");

        List<Trial> trials = [];
        int position = 0;
        // The post-increment labels the first trial [0], so an error can point at an entry whose
        // id is not yet known.
        foreach (JsonElement trial in values.EnumerateArray())
            trials.Add(ReadTrial(trial, $"{campaign}, trial [{position++}]", file));

        // Name is read after all trials, so a bad trial is reported before a missing name.
        // Description defaults to empty and order to 0.
        return (new Campaign
        {
            Id = id,
            Name = String(element, "name", campaign),
            Description = OptionalString(element, "description", campaign) ?? string.Empty,
            Trials = trials,
        }, OptionalInt(element, "order", campaign) ?? 0);
    }

    /// <summary>
    /// The index-based label is used only until the trial's id has been read. After that, errors
    /// name the file and trial id.
    /// </summary>
    private static Trial ReadTrial(JsonElement element, string where, string file)
    {
        Object(element, where);
        string id = String(element, "id", where);
        string trial = $"{file}: trial '{id}'";

        string difficulty = String(element, "difficulty", trial);
        // The match is exact and case-sensitive against the Difficulty enum names.
        if (!DifficultyNames.TryGetValue(difficulty, out Difficulty parsedDifficulty))
            throw new TrialFileException($"{trial}, field 'difficulty': expected Normal, Hard or Expert");

        JsonElement goals = Field(element, "goals", trial);
        // Goals must be an object holding all five tiers; each is read by Seconds.
        Object(goals, $"{trial}, field 'goals'");

        return new Trial
        {
            Id = id,
            Name = String(element, "name", trial),
            Difficulty = parsedDifficulty,
            ReplayLimitSeconds = OptionalInt(element, "replayLimitSeconds", trial) ?? Trial.DefaultReplayLimitSeconds,
            PreviousTrialHashes = ReadPreviousTrialHashes(element, trial),
            Run = ReadRun(Field(element, "run", trial), trial),
            Goals = GoalTimes.FromSeconds(
                Seconds(goals, "bronze", trial),
                Seconds(goals, "silver", trial),
                Seconds(goals, "gold", trial),
                Seconds(goals, "diamond", trial),
                Seconds(goals, "grandmaster", trial)),
        };
    }

    /// <summary>
    /// Absent or null gives an empty list, so callers never see null.
    /// </summary>
    private static List<byte[]> ReadPreviousTrialHashes(JsonElement trial, string at)
    {
        if (!trial.TryGetProperty("previousTrialHashes", out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return new List<byte[]>();
        if (value.ValueKind != JsonValueKind.Array)
            throw new TrialFileException($"{at}, field 'previousTrialHashes': expected an array");

        List<byte[]> hashes = new();
        foreach (JsonElement element in value.EnumerateArray())
        {
            // A non-string element is treated as empty text, so it fails the length check with the
            // same message.
            string text = element.ValueKind == JsonValueKind.String ? element.GetString() ?? string.Empty : string.Empty;
            // IsAsciiHexDigitLower accepts only 0-9 and a-f, so uppercase hex is refused.
            // hashes.Count equals this element's index, because every earlier element was added.
            if (text.Length != 16 || !text.All(char.IsAsciiHexDigitLower))
                throw new TrialFileException($"{at}, field 'previousTrialHashes[{hashes.Count}]': expected 16 lowercase hex characters");
            // Sixteen hex characters decode to 8 bytes.
            hashes.Add(Convert.FromHexString(text));
        }
        return hashes;
    }

    private static RunDefinition ReadRun(JsonElement run, string at)
    {
        Object(run, $"{at}, field 'run'");

        // An absent or null mode means Normal.
        string modeName = OptionalString(run, "mode", at) ?? nameof(AreaMode.Normal);
        if (!Modes.TryGetValue(modeName, out AreaMode mode))
            throw new TrialFileException($"{at}, field 'run.mode': expected Normal, BSide or CSide");

        string? facing = OptionalString(run, "spawnFacing", at);
        Facings? spawnFacing = null;
        if (facing != null)
        {
            if (!FacingNames.TryGetValue(facing, out Facings parsedFacing))
                throw new TrialFileException($"{at}, field 'run.spawnFacing': expected Left, Right or null");
            spawnFacing = parsedFacing;
        }

        // An absent or null finishKind means a zone finish.
        string finishKindName = OptionalString(run, "finishKind", at) ?? "zone";
        if (!FinishKinds.TryGetValue(finishKindName, out FinishKind finishKind))
            throw new TrialFileException($"{at}, field 'run.finishKind': expected zone, heart or roomEnter");

        Rectangle finish = Rectangle.Empty;
        bool hasFinish = run.TryGetProperty("finish", out JsonElement finishValue) && finishValue.ValueKind != JsonValueKind.Null;
        // The && binds tighter than ||. A zone always needs a rectangle, because Field throws if
        // it is missing. roomEnter takes one only when it is given and otherwise keeps
        // Rectangle.Empty.
        if (finishKind == FinishKind.Zone || finishKind == FinishKind.RoomEnter && hasFinish)
        {
            // The four whole numbers are x, y, width and height, in the order of Rectangle's
            // constructor.
            int[] values = Integers(Field(run, "finish", at), 4, $"{at}, field 'run.finish'");
            finish = new Rectangle(values[0], values[1], values[2], values[3]);
        }
        else if (hasFinish)
        {
            throw new TrialFileException($"{at}, field 'run.finish': a heart goal has no rectangle");
        }

        int? dashes = OptionalInt(run, "dashes", at);
        // Null is allowed and leaves the dash count unset; only 0, 1 and 2 pass otherwise.
        if (dashes is > 2 or < 0)
            throw new TrialFileException($"{at}, field 'run.dashes': expected 0, 1, 2 or null");

        int summitGems = OptionalInt(run, "requiredSummitGems", at) ?? 0;
        if (summitGems is < 0 or > 6)
            throw new TrialFileException($"{at}, field 'run.requiredSummitGems': expected 0 to 6");

        string? core = OptionalString(run, "coreMode", at);
        Session.CoreModes? coreMode = null;
        if (core != null)
        {
            if (!CoreModeNames.TryGetValue(core, out Session.CoreModes parsedCore))
                throw new TrialFileException($"{at}, field 'run.coreMode': expected Hot, Cold or null");
            coreMode = parsedCore;
        }

        string? introTypeName = OptionalString(run, "introType", at);
        Player.IntroTypes introType = Player.IntroTypes.Respawn;
        // The short-circuit keeps Respawn when the name is absent. When a name is given,
        // TryGetValue overwrites introType, and an unknown name throws.
        if (introTypeName != null && !IntroNames.TryGetValue(introTypeName, out introType))
            throw new TrialFileException($"{at}, field 'run.introType': expected {string.Join(", ", IntroNames.Keys)} or null");

        // The initializer runs top to bottom, so among these fields the first failing one in this
        // order is the one reported. Sid, startRoom, spawn and finishRoom are required; the rest
        // default.
        return new RunDefinition
        {
            Sid = String(run, "sid", at),
            Mode = mode,
            StartRoom = String(run, "startRoom", at),
            Spawn = Vector(Field(run, "spawn", at), $"{at}, field 'run.spawn'"),
            SpawnFacing = spawnFacing,
            FinishRoom = String(run, "finishRoom", at),
            FinishKind = finishKind,
            Finish = finish,
            Waypoints = List(run, "waypoints", at, ReadWaypoint),
            CameraOffsets = List(run, "cameraOffsets", at, (element, path) => new CameraOffsetDef(String(element, "room", path), Vector(Field(element, "offset", path), $"{path}.offset"))),
            BloomBaseAdd = OptionalFloat(run, "bloomBaseAdd", at),
            LightingAlphaAdd = OptionalFloat(run, "lightingAlphaAdd", at),
            IgnoredStrawberries = List(run, "ignoredStrawberries", at, (element, path) => new EntityID(String(element, "room", path), Int(element, "id", path))),
            RequiredStrawberries = OptionalInt(run, "requiredStrawberries", at) ?? 0,
            RequiredSummitGems = summitGems,
            Dashes = dashes,
            Grabless = OptionalBool(run, "grabless", at) ?? false,
            NoRefills = OptionalBool(run, "noRefills", at) ?? false,
            CoreMode = coreMode,
            DreamDash = OptionalBool(run, "dreamDash", at),
            IntroType = introType,
            SplitCategories = ReadSplitCategories(run, at),
            SplitRects = List(run, "splitRects", at, ReadSplitRect),
        };
    }

    /// <summary>
    /// The spawn is optional and stays null when absent, while the position is required. setsSpawn
    /// defaults to true.
    /// </summary>
    private static WaypointDef ReadWaypoint(JsonElement element, string where)
    {
        Vector2? spawn = null;
        if (element.TryGetProperty("spawn", out JsonElement value) && value.ValueKind != JsonValueKind.Null)
            spawn = Vector(value, $"{where}.spawn");

        return new WaypointDef(
            String(element, "room", where),
            Vector(Field(element, "position", where), $"{where}.position"),
            spawn,
            OptionalBool(element, "setsSpawn", where) ?? true);
    }

    private static IReadOnlyList<SplitCategory> ReadSplitCategories(JsonElement run, string at)
    {
        // Absent or null gives an empty array.
        if (!run.TryGetProperty("splitCategories", out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return Array.Empty<SplitCategory>();

        // The same message covers a non-array and a bad entry, and it lists the accepted names
        // from the table.
        string expected = $"{at}, field 'run.splitCategories': expected an array of {string.Join(", ", SplitCategoryNames.Keys)}";
        if (value.ValueKind != JsonValueKind.Array)
            throw new TrialFileException(expected);

        // The set makes duplicates collapse, so ["X", "X"] yields one category.
        HashSet<SplitCategory> categories = new();
        foreach (JsonElement element in value.EnumerateArray())
            if (element.ValueKind != JsonValueKind.String || !SplitCategoryNames.TryGetValue(element.GetString()!, out SplitCategory category))
                throw new TrialFileException(expected);
            else
                categories.Add(category);

        return categories.ToArray();
    }

    private static SplitRect ReadSplitRect(JsonElement element, string where)
    {
        int[] values = Integers(Field(element, "rect", where), 4, $"{where}.rect");
        // Unlike the finish rectangle, a split rectangle must have a positive width and height.
        if (values[2] <= 0 || values[3] <= 0)
            throw new TrialFileException($"{where}.rect: expected a width and a height greater than 0");
        return new SplitRect(String(element, "room", where), new Rectangle(values[0], values[1], values[2], values[3]));
    }

    /// <summary>An optional list of objects; absent and <c>null</c> both mean there are none.</summary>
    private static List<T> List<T>(JsonElement parent, string key, string at, Func<JsonElement, string, T> read)
    {
        if (!parent.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return new List<T>();
        if (value.ValueKind != JsonValueKind.Array)
            throw new TrialFileException($"{at}, field 'run.{key}': expected an array");

        List<T> result = new();
        int position = 0;
        foreach (JsonElement element in value.EnumerateArray())
        {
            string where = $"{at}, field 'run.{key}[{position++}]'";
            Object(element, where);
            result.Add(read(element, where));
        }
        return result;
    }

    /// <summary>Modes by the names the file spells them.</summary>
    private static readonly Dictionary<string, AreaMode> Modes = new()
    {
        [nameof(AreaMode.Normal)] = AreaMode.Normal,
        [nameof(AreaMode.BSide)] = AreaMode.BSide,
        [nameof(AreaMode.CSide)] = AreaMode.CSide,
    };

    private static readonly Dictionary<string, Facings> FacingNames = new()
    {
        [nameof(Facings.Left)] = Facings.Left,
        [nameof(Facings.Right)] = Facings.Right,
    };

    /// <summary>What a trial's finish is checked against, by the names the file spells. Heart keeps no rectangle.</summary>
    private static readonly Dictionary<string, FinishKind> FinishKinds = new()
    {
        ["zone"] = FinishKind.Zone,
        ["heart"] = FinishKind.Heart,
        ["roomEnter"] = FinishKind.RoomEnter,
    };

    private static readonly Dictionary<string, Session.CoreModes> CoreModeNames = new()
    {
        [nameof(Session.CoreModes.Hot)] = Session.CoreModes.Hot,
        [nameof(Session.CoreModes.Cold)] = Session.CoreModes.Cold,
    };

    /// <summary>By the names the file spells them, generated from <see cref="RunDefinition.AllowedIntroTypes" />.</summary>
    private static readonly Dictionary<string, Player.IntroTypes> IntroNames = RunDefinition.AllowedIntroTypes.ToDictionary(intro => intro.ToString());

    /// <summary>By the names the file spells them -- a separate table, as <see cref="Modes" /> is.</summary>
    private static readonly Dictionary<string, Difficulty> DifficultyNames =
        Enum.GetValues<Difficulty>().ToDictionary(difficulty => difficulty.ToString());

    /// <summary>By the names the file spells them -- a table of its own, as <see cref="Modes" /> is, rather than leaning on a parser that accepts different spellings.</summary>
    private static readonly Dictionary<string, SplitCategory> SplitCategoryNames =
        Enum.GetValues<SplitCategory>().ToDictionary(category => category.ToString());

    /// <summary>
    /// This is used both for the JSON root and for each nested entry, so every level reports its
    /// own location.
    /// </summary>
    private static void Object(JsonElement element, string where)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new TrialFileException($"{where}: expected an object");
    }

    /// <summary>
    /// An explicit null counts as missing, the same as an absent key.
    /// </summary>
    private static JsonElement Field(JsonElement parent, string key, string at)
    {
        if (!parent.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            throw new TrialFileException($"{at}, field '{key}': missing");
        return value;
    }

    /// <summary>
    /// An empty string is refused here, unlike OptionalString, which returns it as is.
    /// </summary>
    private static string String(JsonElement parent, string key, string at)
    {
        JsonElement value = Field(parent, key, at);
        if (value.ValueKind != JsonValueKind.String || value.GetString()!.Length == 0)
            throw new TrialFileException($"{at}, field '{key}': expected a non-empty string");
        return value.GetString()!;
    }

    /// <summary>
    /// Returns null for an absent or null field. It does not refuse an empty string; callers that
    /// look the value up in a table reject it there.
    /// </summary>
    private static string? OptionalString(JsonElement parent, string key, string at)
    {
        if (!parent.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new TrialFileException($"{at}, field '{key}': expected a string or null");
        return value.GetString();
    }

    /// <summary>
    ///     A JSON number as a float, bounded by <see cref="MaxMagnitude" />.
    ///     <see cref="Vector2"/> is floats, so a double's extra digits are noise.
    /// </summary>
    private static float Number(JsonElement value, string where)
    {
        // The bound is inclusive, so 1e6 passes and 1000000.5 fails. A double that passes is then
        // narrowed to float.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double number) || Math.Abs(number) > MaxMagnitude)
            throw new TrialFileException($"{where}: expected a number within ±{MaxMagnitude:F0}");
        return (float) number;
    }

    /// <summary>
    /// The cast to double comes before Math.Abs, because Math.Abs(int.MinValue) would throw an
    /// OverflowException.
    /// </summary>
    private static int RequireInRange(int number, string where)
    {
        if (Math.Abs((double) number) > MaxMagnitude)
            throw new TrialFileException($"{where}: expected a number within ±{MaxMagnitude:F0}");
        return number;
    }

    /// <summary>Exactly <paramref name="count" /> whole numbers within <see cref="MaxMagnitude" />, as an out-of-range value would overflow the save.</summary>
    private static int[] Integers(JsonElement value, int count, string where)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != count)
            throw new TrialFileException($"{where}: expected {count} whole numbers");

        int[] numbers = new int[count];
        int index = 0;
        foreach (JsonElement element in value.EnumerateArray())
        {
            // TryGetInt32 rejects fractions such as 1.5 and values beyond int range, so these fail
            // with the same message.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out numbers[index]))
                throw new TrialFileException($"{where}: expected {count} whole numbers");
            // The post-increment moves to the next slot only after the current value has passed
            // the range check.
            RequireInRange(numbers[index++], where);
        }
        return numbers;
    }

    /// <summary>Exactly <paramref name="count" /> numbers, each within <see cref="MaxMagnitude" />.</summary>
    private static float[] Numbers(JsonElement value, int count, string where)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != count)
            throw new TrialFileException($"{where}: expected {count} numbers");

        float[] numbers = new float[count];
        int index = 0;
        // The count was checked above, so index never runs past the array.
        foreach (JsonElement element in value.EnumerateArray())
            numbers[index++] = Number(element, where);
        return numbers;
    }

    /// <summary>
    /// Reads exactly two numbers, in x, y order.
    /// </summary>
    private static Vector2 Vector(JsonElement value, string where)
    {
        float[] numbers = Numbers(value, 2, where);
        return new Vector2(numbers[0], numbers[1]);
    }

    private static int Int(JsonElement parent, string key, string at)
    {
        // Field has already turned a missing or null value into a "missing" error, so this checks
        // only the type.
        JsonElement value = Field(parent, key, at);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number))
            throw new TrialFileException($"{at}, field '{key}': expected a whole number");
        return RequireInRange(number, $"{at}, field '{key}'");
    }

    /// <summary>
    /// Int fetches the field again, so a present value gets the same whole-number and range checks
    /// as a required one.
    /// </summary>
    private static int? OptionalInt(JsonElement parent, string key, string at)
        => !parent.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null
            ? null : Int(parent, key, at);

    private static float? OptionalFloat(JsonElement parent, string key, string at)
        => !parent.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null
            ? null : Number(value, $"{at}, field '{key}'");

    /// <summary>true and false only -- as for <see cref="OptionalInt" />, only an absent or <c>null</c> field reads as its default.</summary>
    private static bool? OptionalBool(JsonElement parent, string key, string at)
    {
        if (!parent.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new TrialFileException($"{at}, field '{key}': expected true or false");
        return value.GetBoolean();
    }

    /// <summary>
    /// Goal seconds must be above 0 but have no upper bound from MaxMagnitude. JSON has no NaN, so
    /// the check covers every number that can be parsed.
    /// </summary>
    private static double Seconds(JsonElement goals, string key, string at)
    {
        JsonElement value = Field(goals, key, at);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double seconds) || seconds <= 0)
            throw new TrialFileException($"{at}, field 'goals.{key}': expected seconds above 0");
        return seconds;
    }
}
