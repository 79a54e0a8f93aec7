/*
 * Static lookup tables that turn display names for water features, light groups, wave targets and
 * sweep settings into the zero-padded code strings the controller accepts. CtlTables holds flat
 * name-to-code maps, and SweepsCommands nests one map per direction. LightingGroups expands parent
 * light groups into child names that match keys in CtlTables' maps. It also builds a reverse map
 * from each child back to its parent. All tables are filled once during type initialization, and
 * callers look them up by exact key.
 */
namespace ZALNOLIN.Core;

/// <summary>
/// Every table is a read-only view over a Dictionary with the default string comparer, so keys
/// match case-sensitively and exactly. The indexer throws KeyNotFoundException on an unknown name,
/// while TryGetValue returns false.
/// </summary>
public static class CtlTables
{
    /// <summary>
    /// In WaveChart, each entry pairs its own Command with the same AllOn "001" and AllOff "000".
    /// </summary>
    public sealed record WaveChartEntry(string Command, string AllOn, string AllOff);
    /// <summary>
    /// S and L are the Short and Long variants, matching the keys of DistanceNames.
    /// </summary>
    public sealed record SweepSpeedCommands(string S, string L);

    /// <summary>
    /// Each entry holds a first code and five codes whose last three digits count up by one. For
    /// example, "Ring 3 -&gt; B" is 003-032 followed by 003-033 to 003-037. The A variants use 016
    /// to 021 and the B variants 032 to 037 on the same prefix, and Spout and Bazookas share prefix
    /// 007.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, WaterCommandSet> WaterFwcCommands = new Dictionary<string, WaterCommandSet>
    {
        ["Ring 1 -> A"] = new("001-016", ["001-017", "001-018", "001-019", "001-020", "001-021"]),
        ["Ring 1 -> B"] = new("001-032", ["001-033", "001-034", "001-035", "001-036", "001-037"]),
        ["Ring 3 -> A"] = new("003-016", ["003-017", "003-018", "003-019", "003-020", "003-021"]),
        ["Ring 3 -> B"] = new("003-032", ["003-033", "003-034", "003-035", "003-036", "003-037"]),
        ["Ring 4 -> A"] = new("004-016", ["004-017", "004-018", "004-019", "004-020", "004-021"]),
        ["Ring 4 -> B"] = new("004-032", ["004-033", "004-034", "004-035", "004-036", "004-037"]),
        ["Ring 5 -> A"] = new("005-016", ["005-017", "005-018", "005-019", "005-020", "005-021"]),
        ["Ring 5 -> B"] = new("005-032", ["005-033", "005-034", "005-035", "005-036", "005-037"]),
        ["Candelabra -> A"] = new("008-016", ["008-017", "008-018", "008-019", "008-020", "008-021"]),
        ["Candelabra -> B"] = new("008-032", ["008-033", "008-034", "008-035", "008-036", "008-037"]),
        ["Sweeps -> A"] = new("006-016", ["006-017", "006-018", "006-019", "006-020", "006-021"]),
        ["Sweeps -> B"] = new("006-032", ["006-033", "006-034", "006-035", "006-036", "006-037"]),
        ["Peacock"] = new("010-000", ["010-001", "010-002", "010-003", "010-004", "010-005"]),
        ["Helix"] = new("011-000", ["011-001", "011-002", "011-003", "011-004", "011-005"]),
        ["Spout"] = new("007-032", ["007-033", "007-034", "007-035", "007-036", "007-037"]),
        ["Doves"] = new("013-000", ["013-001", "013-002", "013-003", "013-004", "013-005"]),
        ["Bazookas"] = new("007-016", ["007-017", "007-018", "007-019", "007-020", "007-021"]),
        ["Curtain"] = new("009-016", ["009-017", "009-018", "009-019", "009-020", "009-021"])
    };

    /// <summary>
    /// These codes equal the LightingCodeMap codes for Module 1 to 7 and Peacock Lights.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ModuleLightMap = new Dictionary<string, string>
    {
        ["Module 1"] = "017",
        ["Module 2"] = "018",
        ["Module 3"] = "019",
        ["Module 4"] = "020",
        ["Module 5"] = "021",
        ["Module 6"] = "022",
        ["Module 7"] = "023",
        ["Peacock Lights"] = "027"
    };
    /// <summary>
    /// Each code appears under two keys, "Light n" and "Peacock Light n". The shorter form is the
    /// one LightingGroups lists as a Peacock Lights child.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PeacockChildCodes = new Dictionary<string, string>
    {
        ["Light 1"] = "536",
        ["Light 2"] = "537",
        ["Light 3"] = "538",
        ["Light 4"] = "539",
        ["Light 5"] = "540",
        ["Light 6"] = "541",
        ["Peacock Light 1"] = "536",
        ["Peacock Light 2"] = "537",
        ["Peacock Light 3"] = "538",
        ["Peacock Light 4"] = "539",
        ["Peacock Light 5"] = "540",
        ["Peacock Light 6"] = "541"
    };
    /// <summary>
    /// Most codes here are the LightingCodeMap or ModuleChildCodes code plus 100. For example,
    /// Module 1 is 017 there and 117 here, Spout/Helix Left goes 542 to 642, and Module 1 - Left
    /// Side goes 301 to 401. "Dove" and "Doves" spellings map to the same codes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> GradientTimerMap = new Dictionary<string, string>
    {
        ["Module 1"] = "117",
        ["Module 2"] = "118",
        ["Module 3"] = "119",
        ["Module 4"] = "120",
        ["Module 5"] = "121",
        ["Module 6"] = "122",
        ["Module 7"] = "123",
        ["Module 1 - Left Side"] = "401",
        ["Module 1 - Right Side"] = "409",
        ["Module 2 - Left Side"] = "402",
        ["Module 2 - Right Side"] = "410",
        ["Module 3 - Left Side"] = "403",
        ["Module 3 - Right Side"] = "411",
        ["Module 4 - Left Side"] = "404",
        ["Module 4 - Right Side"] = "412",
        ["Module 5 - Left Side"] = "405",
        ["Module 5 - Right Side"] = "413",
        ["Module 6 - Left Side"] = "406",
        ["Module 6 - Right Side"] = "414",
        ["Module 7 - Left Side"] = "407",
        ["Module 7 - Right Side"] = "415",
        ["Peacock"] = "127",
        ["Peacock Lights"] = "127",
        ["Spout/Helix Left"] = "642",
        ["Spout/Helix Right"] = "643",
        ["Dove Left"] = "644",
        ["Dove Right"] = "645",
        ["Doves Left"] = "644",
        ["Doves Right"] = "645",
        ["Back Row"] = "157"
    };
    /// <summary>
    /// "Peacock" and "Peacock Lights" share 027, and the singular and plural dove keys share codes.
    /// Module side children are not listed here; their codes are in ModuleChildCodes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LightingCodeMap = new Dictionary<string, string>
    {
        ["Module 1"] = "017",
        ["Module 2"] = "018",
        ["Module 3"] = "019",
        ["Module 4"] = "020",
        ["Module 5"] = "021",
        ["Module 6"] = "022",
        ["Module 7"] = "023",
        ["Peacock"] = "027",
        ["Peacock Lights"] = "027",
        ["Spout/Helix Left"] = "542",
        ["Spout/Helix Right"] = "543",
        ["Dove Left"] = "544",
        ["Dove Right"] = "545",
        ["Doves Left"] = "544",
        ["Doves Right"] = "545",
        ["Back Row"] = "057"
    };
    /// <summary>
    /// Left sides run 301 to 307 and right sides 309 to 315 for modules 1 to 7. The keys must match
    /// the child names generated in LightingGroups.Build character for character.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ModuleChildCodes = new Dictionary<string, string>
    {
        ["Module 1 - Left Side"] = "301",
        ["Module 1 - Right Side"] = "309",
        ["Module 2 - Left Side"] = "302",
        ["Module 2 - Right Side"] = "310",
        ["Module 3 - Left Side"] = "303",
        ["Module 3 - Right Side"] = "311",
        ["Module 4 - Left Side"] = "304",
        ["Module 4 - Right Side"] = "312",
        ["Module 5 - Left Side"] = "305",
        ["Module 5 - Right Side"] = "313",
        ["Module 6 - Left Side"] = "306",
        ["Module 6 - Right Side"] = "314",
        ["Module 7 - Left Side"] = "307",
        ["Module 7 - Right Side"] = "315"
    };
    /// <summary>
    /// Keys "1" to "7" use commands 217 to 223, whose last two digits equal the LightingCodeMap
    /// codes of Module 1 to 7. The remaining keys name whole sets rather than single modules.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, WaveChartEntry> WaveChart = new Dictionary<string, WaveChartEntry>
    {
        ["1"] = new("217", "001", "000"),
        ["2"] = new("218", "001", "000"),
        ["3"] = new("219", "001", "000"),
        ["4"] = new("220", "001", "000"),
        ["5"] = new("221", "001", "000"),
        ["6"] = new("222", "001", "000"),
        ["7"] = new("223", "001", "000"),
        ["all"] = new("255", "001", "000"),
        ["all-a"] = new("249", "001", "000"),
        ["all-b"] = new("250", "001", "000"),
        ["odd"] = new("253", "001", "000"),
        ["even"] = new("254", "001", "000"),
        ["left"] = new("251", "001", "000"),
        ["right"] = new("252", "001", "000")
    };
    /// <summary>
    /// Keys combine an action with a direction suffix: ltr, rtl or both.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> WaveActionValues = new Dictionary<string, string>
    {
        ["wave-ltr"] = "016",
        ["wave-rtl"] = "032",
        ["wave-both"] = "048",
        ["wave-hold-ltr"] = "080",
        ["wave-hold-rtl"] = "096",
        ["wave-hold-both"] = "112",
        ["wave-remove-ltr"] = "145",
        ["wave-remove-rtl"] = "161",
        ["wave-remove-both"] = "177",
        ["singular-ltr"] = "272",
        ["singular-rtl"] = "288",
        ["singular-both"] = "304"
    };
    /// <summary>
    /// The outer key is a direction letter from DirectionNames and the inner key a speed name. For
    /// example, SweepsCommands["T"]["Largo"] gives S "033-017" and L "033-018". Stop and Pause use
    /// the same code for both distances, and O uses prefix 034 instead of 033.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, SweepSpeedCommands>> SweepsCommands = new Dictionary<string, IReadOnlyDictionary<string, SweepSpeedCommands>>
    {
        ["T"] = new Dictionary<string, SweepSpeedCommands>
        {
            ["Stop"] = new("033-000", "033-000"),
            ["Pause"] = new("033-008", "033-008"),
            ["Largo"] = new("033-017", "033-018"),
            ["Adagio"] = new("033-033", "033-034"),
            ["Andante"] = new("033-049", "033-050"),
            ["Moderato"] = new("033-065", "033-066"),
            ["Allegretto"] = new("033-081", "033-082"),
            ["Allegro"] = new("033-097", "033-098"),
            ["Presto"] = new("033-113", "033-114")
        },
        ["O"] = new Dictionary<string, SweepSpeedCommands>
        {
            ["Stop"] = new("034-000", "034-000"),
            ["Pause"] = new("034-008", "034-008"),
            ["Largo"] = new("034-017", "034-018"),
            ["Adagio"] = new("034-033", "034-034"),
            ["Andante"] = new("034-049", "034-050"),
            ["Moderato"] = new("034-065", "034-066"),
            ["Allegretto"] = new("034-081", "034-082"),
            ["Allegro"] = new("034-097", "034-098"),
            ["Presto"] = new("034-113", "034-114")
        }
    };
    /// <summary>
    /// Every value here is an inner key of SweepsCommands. Pause has no digit, so it can only be
    /// reached by its name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SpeedNames = new Dictionary<string, string>
    {
        ["0"] = "Stop",
        ["1"] = "Largo",
        ["2"] = "Adagio",
        ["3"] = "Andante",
        ["4"] = "Moderato",
        ["5"] = "Allegretto",
        ["6"] = "Allegro",
        ["7"] = "Presto"
    };
    /// <summary>
    /// These keys are the outer keys of SweepsCommands.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DirectionNames = new Dictionary<string, string> { ["T"] = "Together", ["O"] = "Opposed" };
    public static readonly IReadOnlyDictionary<string, string> DistanceNames = new Dictionary<string, string> { ["L"] = "Long", ["S"] = "Short" };
}

/// <summary>
/// Static fields initialize in textual order, and ChildToFlowThroughParent reads the two fields
/// above it. Moving it above them would make BuildChildMap see null and fail type initialization.
/// </summary>
public static class LightingGroups
{
    /// <summary>
    /// Holds ten parents: Peacock Lights, Spout/Helix, Dove, and Module 1 to Module 7.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> ParentToChildren = Build();
    /// <summary>
    /// Each name here must be a key of ParentToChildren, or the indexer in BuildChildMap throws
    /// during type initialization.
    /// </summary>
    public static readonly IReadOnlyCollection<string> VisualFlowThroughParents = new HashSet<string>
    {
        "Peacock Lights", "Spout/Helix", "Dove",
        "Module 1", "Module 2", "Module 3", "Module 4", "Module 5", "Module 6", "Module 7"
    };
    /// <summary>
    /// Holds 24 entries, from 6 peacock lights, 2 Spout/Helix, 2 Dove and 14 module sides, each
    /// pointing back to its parent.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ChildToFlowThroughParent = BuildChildMap();

    private static Dictionary<string, string[]> Build()
    {
        Dictionary<string, string[]> groups = new()
        {
            ["Peacock Lights"] = ["Light 1", "Light 2", "Light 3", "Light 4", "Light 5", "Light 6"],
            ["Spout/Helix"] = ["Spout/Helix Left", "Spout/Helix Right"],
            ["Dove"] = ["Dove Left", "Dove Right"]
        };
        // For example, i = 3 adds "Module 3" with children "Module 3 - Left Side" and "Module 3 -
        // Right Side".
        for (int i = 1; i <= 7; i++) groups[$"Module {i}"] = [$"Module {i} - Left Side", $"Module {i} - Right Side"];
        return groups;
    }

    private static Dictionary<string, string> BuildChildMap()
    {
        Dictionary<string, string> map = new();
        // No child belongs to two parents, so the HashSet's enumeration order cannot change which
        // parent a child maps to.
        foreach (string parent in VisualFlowThroughParents)
            foreach (string child in ParentToChildren[parent])
                map[child] = parent;
        return map;
    }
}
