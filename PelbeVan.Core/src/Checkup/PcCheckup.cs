/*
 * Turns a machine profile, local measurements, a rule set and a lever plan into the ordered list
 * of PC checkup items, each with a state, an impact, localized text, optional steps, a link and a
 * source tag. Build evaluates the rules once up front. Each check then looks up a verified rule
 * and whether it fired, and adds at most one item through local helpers that all append to the
 * same list. Game-config items are merged in last, and the list is sorted so actionable items
 * lead. AllTextKeys lists every localization key Build can emit, so the two must change together.
 */
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Frames;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Pc;

namespace PelbeVan.Core.Checkup;

public static class PcCheckup
{
    /// <summary>
    /// Stable item ids. Game-config items are merged by comparing against these, so an id that
    /// repeats one of them is dropped.
    /// </summary>
    public const string DisplayWiringId = "pc.display-wiring";
    public const string DisplayCableId = "pc.display-cable";
    public const string DisplayRefreshId = "pc.display-refresh";
    public const string OnBatteryId = "pc.on-battery";
    public const string PowerSaverId = "pc.power-saver";
    public const string HybridGpuId = "pc.hybrid-gpu";
    public const string RamId = "pc.ram-profile";
    public const string DriverId = "pc.gpu-driver";
    public const string ThrottleId = "pc.cpu-throttle";
    public const string ReflexId = "pc.nvidia-reflex";
    public const string AntiLagId = "pc.amd-antilag";
    public const string MemoryIntegrityId = "pc.memory-integrity";
    public const string HagsId = "pc.hags";
    public const string CaptureId = "pc.capture";
    public const string BackgroundId = "pc.background";
    public const string StartupId = "pc.startup";
    public const string DiskId = "pc.disk-space";
    public const string WifiId = "pc.wifi";

    /// <summary>
    /// Shared step keys that are appended outside the per-stem key tables; AllTextKeys adds them
    /// separately.
    /// </summary>
    public const string UseGameModeKey = $"{KeyRoot}UseGameMode";
    public const string VSyncOffKey = $"{KeyRoot}VSyncOff";

    /// <summary>
    /// Source tag for items based on what this machine reported, as opposed to the Source of a
    /// rule.
    /// </summary>
    public const string Measured = "pelbevan:measure";

    const string SettingsDisplay = "ms-settings:display-advanced";
    const string SettingsPower = "ms-settings:powersleep";
    const string SettingsGraphics = "ms-settings:display-advancedgraphics";
    /// <summary>
    /// At most this many startup program names go into the detail text; the full count is passed
    /// separately.
    /// </summary>
    const int StartupNamesShown = 8;
    /// <summary>
    /// Every key starts with this prefix, e.g. Key("DisplayCable", "Step2") gives
    /// "Checkup.Pc.DisplayCable.Step2".
    /// </summary>
    const string KeyRoot = "Checkup.Pc.";

    /// <summary>The PC half of the Checkup. Every verdict has a place: an observed fact, a lever that
    /// does it for you under consent, or steps for the user.</summary>
    public static IReadOnlyList<CheckupItem> Build(PcCheckupInputs i)
    {
        var p = i.Profile;
        // A null rule set falls back to the built-in rules. Fired results are keyed by Id, and
        // ToDictionary throws if two share one.
        var rules = i.Rules ?? PcRules.Builtin();
        var fired = rules.Evaluate(p, i.NowUtc).ToDictionary(f => f.Id);
        var items = new List<CheckupItem>();

        // What was measured here, against where the game is actually used.
        var wiring = DisplayWiring.Evaluate(i.Facts.GpuOutputs, p.IsLaptop);
        var dedicated = DisplayWiring.DedicatedName(i.Facts.GpuOutputs);
        // Only the OnIntegrated and OnDedicated verdicts produce an item; any other verdict adds
        // nothing.
        if (wiring == DisplayWiringVerdict.OnIntegrated)
            Add(DisplayWiringId, CheckupArea.Display, CheckupImpact.High, CheckupState.ToDo, "DisplayWiring",
                "Detail", Args(dedicated),
                Steps("DisplayWiring", 4), source: Measured);
        else if (wiring == DisplayWiringVerdict.OnDedicated)
            Add(DisplayWiringId, CheckupArea.Display, CheckupImpact.High, CheckupState.Ok, "DisplayWiring",
                "Ok", Args(dedicated), source: Measured);

        // A non-null cap means the link tops out below the monitor. ReachesMonitorMax returning
        // null counts as "not known" and yields no item.
        int? cappedMonitorHz = MonitorEdid.CappedMonitorHz(p.Display, i.Facts.Edid);
        if (cappedMonitorHz is { } mh)
            Add(DisplayCableId, CheckupArea.Display, CheckupImpact.High, CheckupState.ToDo, "DisplayCable",
                "Detail", Args(p.Display.MaxHzSameResolution, mh),
                Steps("DisplayCable", 4), SettingsDisplay, Measured);
        else if (MonitorEdid.ReachesMonitorMax(p.Display, i.Facts.Edid) == true)
            Add(DisplayCableId, CheckupArea.Display, CheckupImpact.High, CheckupState.Ok, "DisplayCable", "Ok",
                Args(i.Facts.Edid!.MaxHzAt(p.Display.Width, p.Display.Height)), source: Measured);

        // The Ok branch is suppressed while a cable cap was found, so "refresh is fine" never sits
        // beside a cable warning for the same display.
        if (Rule("display-refresh") is { } r && p.Display is { } d)
        {
            var hzArgs = Args(d.CurrentHz, d.MaxHzSameResolution);
            if (Decided(r.Id)) { if (Acts("pc.display")) Add(DisplayRefreshId, CheckupArea.Display, CheckupImpact.High, CheckupState.AutoInGame, "DisplayRefresh", "Auto", hzArgs, link: SettingsDisplay, source: r.Source); else Add(DisplayRefreshId, CheckupArea.Display, CheckupImpact.High, CheckupState.ToDo, "DisplayRefresh", "Detail", hzArgs, Detailed(Steps("DisplayRefresh", 3, hzArgs), "pc.display"), SettingsDisplay, r.Source); }
            else if (cappedMonitorHz is null) Add(DisplayRefreshId, CheckupArea.Display, CheckupImpact.High, CheckupState.Ok, "DisplayRefresh", "Ok", hzArgs, source: r.Source);
        }

        if (Rule("on-battery") is { } b)
        {
            // Ok requires both flags to be known: on mains and a laptop. Unknown values produce no
            // item.
            if (Decided(b.Id))
                Add(OnBatteryId, CheckupArea.Pc, CheckupImpact.High, CheckupState.ToDo, "OnBattery", "Detail",
                    Args(), Steps("OnBattery", 2), SettingsPower, b.Source);
            else if (p.OnBattery == false && p.IsLaptop == true)
                Add(OnBatteryId, CheckupArea.Pc, CheckupImpact.High, CheckupState.Ok, "OnBattery", "Ok",
                    Args(), source: b.Source);
        }

        if (Rule("power-saver") is { } s)
        {
            if (Decided(s.Id)) { if (Acts("pc.power")) Add(PowerSaverId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.AutoInGame, "PowerSaver", "Auto", Args(), link: SettingsPower, source: s.Source); else Add(PowerSaverId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.ToDo, "PowerSaver", "Detail", Args(), Detailed(Steps("PowerSaver", 2), "pc.power"), SettingsPower, s.Source); }
            else if (p.PowerSaver == false) Add(PowerSaverId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.Ok, "PowerSaver", "Ok", Args(), source: s.Source);
        }

        // Only raised when the rule fired and there are two or more real GPUs, or the count is
        // unknown. Missing GPU names become empty strings in the text.
        if (Rule("hybrid-graphics") is { } h && Decided(h.Id) && p.RealGpuCount is null or >= 2)
        {
            var integrated = p.Gpus.FirstOrDefault(g => g.Integrated)?.Name ?? "";
            var dgpu = p.DedicatedGpu?.Name ?? "";
            if (Acts("pc.gpupref")) Add(HybridGpuId, CheckupArea.Pc, CheckupImpact.High, CheckupState.AutoInGame, "HybridGpu", "Auto", Args(integrated, dgpu), link: h.Link, source: h.Source);
            else Add(HybridGpuId, CheckupArea.Pc, CheckupImpact.High, CheckupState.ToDo, "HybridGpu", "Detail",
                Args(integrated, dgpu), Detailed(Steps("HybridGpu", 3, dgpu), "pc.gpupref"), h.Link ?? SettingsGraphics, h.Source);
        }

        // The driver check prefers the dedicated GPU and falls back to the first listed one. A
        // vendor outside the three mapped names skips the check.
        var gpu = p.DedicatedGpu ?? p.Gpus.FirstOrDefault();
        string? ruleId = gpu?.Vendor switch { "NVIDIA" => "driver-nvidia", "AMD" => "driver-amd", "Intel" => "driver-intel", _ => null };
        // A null or negative driver age skips the item. The detail passes whole months by integer
        // division, so 95 days shows as 3.
        if (ruleId != null && Rule(ruleId) is { } dr && p.GpuDriverAgeDays(i.NowUtc) is { } age && age >= 0)
        {
            if (Decided(dr.Id))
                Add(DriverId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.ToDo, "GpuDriver", "Detail",
                    Args(gpu!.Vendor, age / 30), Steps("GpuDriver", 3), dr.Link, dr.Source);
            else
                Add(DriverId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.Ok, "GpuDriver", "Ok",
                    Args(gpu!.Vendor), source: dr.Source);
        }

        // Only checked for NVIDIA on Windows build 19041 or later. Ok is shown only when HAGS is
        // known to be on.
        if (Rule("hags-off") is { } hg && gpu?.Vendor == "NVIDIA" && p.WindowsBuild >= 19041)
        {
            if (Decided(hg.Id))
                Add(HagsId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.ToDo, "Hags", "Detail",
                    Args(), Steps("Hags", 3), SettingsGraphics, hg.Source);
            else if (p.Hags == true)
                Add(HagsId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Ok, "Hags", "Ok", Args(), source: hg.Source);
        }

        // Info items with two rule steps followed by the shared VSync-off step; nothing is shown
        // when the rule did not fire.
        if (Rule("nvidia-reflex") is { } reflex && Decided(reflex.Id))
            Add(ReflexId, CheckupArea.Game, CheckupImpact.Medium, CheckupState.Info, "NvidiaReflex", "Detail",
                Args(), [.. Steps("NvidiaReflex", 2), Text.Of(VSyncOffKey)], reflex.Link, reflex.Source);

        if (Rule("amd-antilag") is { } anti && Decided(anti.Id))
            Add(AntiLagId, CheckupArea.Game, CheckupImpact.Medium, CheckupState.Info, "AmdAntiLag", "Detail",
                Args(), [.. Steps("AmdAntiLag", 2), Text.Of(VSyncOffKey)], anti.Link, anti.Source);

        string? ram = p.CpuVendor switch { "Intel" => "ram-xmp", "AMD" => "ram-expo", _ => null };
        // Skipped only for known laptops, so an unknown form factor is treated as a desktop. The
        // rule id depends on the CPU vendor.
        if (p.IsLaptop != true && ram != null && Rule(ram) is { } ar)
        {
            // The fired rule's own arguments become the detail arguments. Step 2 switches between
            // the XMP and EXPO wording.
            if (fired.TryGetValue(ar.Id, out var f))
                Add(RamId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.ToDo, "RamProfile", "Detail",
                    [.. f.Args.Cast<object>()],
                    [Key("RamProfile", "Step1"), Key("RamProfile", ram == "ram-xmp" ? "Step2Xmp" : "Step2Expo"),
                     Key("RamProfile", "Step3"), Key("RamProfile", "Step4")],
                    source: ar.Source);
            else if (p.RamBelowRated == false)
                Add(RamId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.Ok, "RamProfile", "Ok",
                    Args(p.Ram.Min(r => r.ConfiguredSpeed) + " MT/s"), source: ar.Source);
        }

        // What the game runs on — measured while it played, not guessed.
        switch (ThrottleWatch.Verdict(i.LastGameThrottle))
        {
            // Sustained throttling reports the median performance rounded to an integer.
            // Math.Round rounds 72.5 to 72, since halves go to the even neighbour.
            case ThrottleVerdict.Sustained:
                Add(ThrottleId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.Info, "CpuThrottle", "Detail",
                    Args((int)Math.Round(i.LastGameThrottle!.MedianPerformance)), ThrottleSteps(p.IsLaptop),
                    SettingsPower, Measured);
                break;
            case ThrottleVerdict.Dips:
                Add(ThrottleId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Info, "CpuThrottle", "Dips",
                    Args(), ThrottleSteps(p.IsLaptop), SettingsPower, Measured);
                break;
            case ThrottleVerdict.Ok:
                Add(ThrottleId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.Ok, "CpuThrottle", "Ok",
                    Args(), source: Measured);
                break;
        }

        // Memory integrity is Info only, so no Ok item exists for it.
        if (Rule("memory-integrity") is { } mi && Decided(mi.Id))
            Add(MemoryIntegrityId, CheckupArea.Pc, CheckupImpact.Medium, CheckupState.Info, "MemoryIntegrity",
                "Detail", Args(), Steps("MemoryIntegrity", 2), mi.Link, mi.Source);

        if (i.Facts.BackgroundCapture is { } capture)
        {
            if (!capture) Add(CaptureId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Ok, "Capture", "Ok", Args(), source: Measured);
            else if (Acts("pc.gamedvr")) Add(CaptureId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.AutoInGame, "Capture", "Auto", Args(), link: "ms-settings:gaming-gamedvr", source: Measured);
            else Add(CaptureId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.ToDo, "Capture", "Detail", Args(),
                    Detailed(Steps("Capture", 2), "pc.gamedvr"), "ms-settings:gaming-gamedvr", Measured);
        }
        // This is the one check added on every run. Without the lever, its steps are the game-mode
        // step and Step2, which is why the key table has no Background Step1.
        if (Acts("pc.background")) Add(BackgroundId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.AutoInGame, "Background", "Auto", Args(), source: Measured);
        else Add(BackgroundId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Info, "Background", "Detail", Args(),
                [Text.Of(UseGameModeKey), Key("Background", "Step2")], source: Measured);

        if (i.Facts.StartupPrograms is { } startup)
        {
            if (startup.Count == 0)
                Add(StartupId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Ok, "Startup", "Ok",
                    Args(), source: Measured);
            else
            {
                // With 11 programs, the first 8 names are joined and ", …" is appended, while the
                // count argument stays 11.
                var shown = string.Join(", ", startup.Take(StartupNamesShown)) + (startup.Count > StartupNamesShown ? ", …" : "");
                Add(StartupId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Info, "Startup", "Detail",
                    Args(startup.Count, shown),
                    Steps("Startup", 3),
                    "ms-settings:startupapps", Measured);
            }
        }

        if (i.Facts.SystemDisk is { } disk)
        {
            var diskLevel = SystemDisk.Evaluate(disk);
            // Both values are floored, so 12.9 GB free shows as 12.
            var diskArgs = Args((int)Math.Floor(disk.FreeGb), (int)Math.Floor(disk.FreePercent));
            // VeryLow raises the impact to High; any other non-Ok level is Medium.
            if (diskLevel == DiskLevel.Ok)
                Add(DiskId, CheckupArea.Pc, CheckupImpact.Low, CheckupState.Ok, "DiskSpace", "Ok", diskArgs, source: Measured);
            else
                Add(DiskId, CheckupArea.Pc, diskLevel == DiskLevel.VeryLow ? CheckupImpact.High : CheckupImpact.Medium,
                    CheckupState.ToDo, "DiskSpace", "Detail", diskArgs, Steps("DiskSpace", 3), "ms-settings:storagesense", Measured);
        }

        if (Rule("wifi") is { } wifi)
        {
            // Ok only when WiFi is known to be off; an unknown value adds no item.
            if (Decided(wifi.Id))
                Add(WifiId, CheckupArea.Network, CheckupImpact.Medium, CheckupState.Info, "Wifi", "Detail",
                    Args(), Steps("Wifi", 2), source: wifi.Source);
            else if (p.WiFi == false)
                Add(WifiId, CheckupArea.Network, CheckupImpact.Medium, CheckupState.Ok, "Wifi", "Ok",
                    Args(), source: wifi.Source);
        }

        // Config items whose id is already in the list are skipped, so a PC verdict wins over a
        // game-config one.
        if (i.GameConfig is { } cfg) items.AddRange(cfg.Where(g => items.All(x => x.Id != g.Id)));

        return items
            .Select((x, n) => (x, n))
            .OrderBy(t => t.x.State switch { CheckupState.ToDo => 0, CheckupState.Info => 1, CheckupState.AutoInGame => 2, _ => 3 })
            .ThenBy(t => t.x.Impact)
            .ThenBy(t => t.n)
            .Select(t => t.x)
            .ToList();

        // Unverified rules are treated as absent, so their checks add nothing even if they fired.
        PcRule? Rule(string id) => rules.Rules.FirstOrDefault(r => r.Id == id && r.Verified);

        bool Decided(string id) => fired.ContainsKey(id);

        /// <summary>Done in the app, under the game-optimization switch the user already turned on.</summary>
        bool Acts(string lever) => i.PcLeversConsent && Applies(lever);

        /// <summary>A lever still off by the user has no button next to it — its step names it,
        /// so the user switches it on here instead.</summary>
        IReadOnlyList<Text> Detailed(IReadOnlyList<Text> steps, string lever)
        {
            // The extra step only appears when consent is off but the lever would apply. Otherwise
            // the user already has it on, or it could not help.
            if (i.PcLeversConsent || !Applies(lever)) return steps;
            return [.. steps, Text.Of(UseGameModeKey)];
        }

        void Add(string id, CheckupArea area, CheckupImpact impact, CheckupState state,
            string stem, string part, object[] args, IReadOnlyList<Text>? steps = null,
            string? link = null, string? source = null) =>
            items.Add(new CheckupItem(id, area, impact, state,
                Title: Key(stem, "Title"),
                Detail: Key(stem, part, args),
                Steps: state is CheckupState.ToDo or CheckupState.Info ? steps ?? [] : [],
                Link: link, Source: source));

        // Matches the plan entry by lever id; a null plan or no applying entry gives false.
        bool Applies(string lever) => i.LeverPlan is { } plan
            && plan.Any(d => d.Id == lever && d.Applies);
    }

    /// <summary>
    /// Steps 1 and 2 are always present. A known laptop adds Step3, a known desktop adds Step4, and
    /// an unknown form factor gets both.
    /// </summary>
    static IReadOnlyList<Text> ThrottleSteps(bool? laptop)
    {
        List<Text> steps =
        [
            Key("CpuThrottle", "Step1"),
            Key("CpuThrottle", "Step2"),
        ];
        if (laptop != false) steps.Add(Key("CpuThrottle", "Step3"));
        if (laptop != true) steps.Add(Key("CpuThrottle", "Step4"));
        return steps;
    }

    static Text Key(string stem, string part, params object[] args) => Text.Of(KeyRoot + stem + "." + part, args);

    /// <summary>
    /// Produces Step1 through Step{count}, each formatted with the same arguments.
    /// </summary>
    static IReadOnlyList<Text> Steps(string stem, int count, params object[] args) =>
        Enumerable.Range(1, count).Select(n => Key(stem, "Step" + n, args)).ToList();

    /// <summary>
    /// Returns the params array as given, so Args() yields an empty array.
    /// </summary>
    static object[] Args(params object[] a) => a;

    /// <summary>Every key <see cref="Build"/> can hand the screen: a string the catalog lacks
    /// would show its own name to the user.</summary>
    public static IReadOnlyList<string> AllTextKeys()
    {
        var keys = new Dictionary<string, string[]>
        {
            ["DisplayWiring"] = ["Title", "Detail", "Ok", "Step1", "Step2", "Step3", "Step4"],
            ["DisplayCable"] = ["Title", "Detail", "Ok", "Step1", "Step2", "Step3", "Step4"],
            ["DisplayRefresh"] = ["Title", "Detail", "Auto", "Ok", "Step1", "Step2", "Step3"],
            ["OnBattery"] = ["Title", "Detail", "Ok", "Step1", "Step2"],
            ["PowerSaver"] = ["Title", "Detail", "Auto", "Ok", "Step1", "Step2"],
            ["HybridGpu"] = ["Title", "Detail", "Auto", "Step1", "Step2", "Step3"],
            ["GpuDriver"] = ["Title", "Detail", "Ok", "Step1", "Step2", "Step3"],
            ["Hags"] = ["Title", "Detail", "Ok", "Step1", "Step2", "Step3"],
            ["NvidiaReflex"] = ["Title", "Detail", "Step1", "Step2"],
            ["AmdAntiLag"] = ["Title", "Detail", "Step1", "Step2"],
            ["RamProfile"] = ["Title", "Detail", "Ok", "Step1", "Step2Xmp", "Step2Expo", "Step3", "Step4"],
            ["CpuThrottle"] = ["Title", "Detail", "Dips", "Ok", "Step1", "Step2", "Step3", "Step4"],
            ["MemoryIntegrity"] = ["Title", "Detail", "Step1", "Step2"],
            ["Capture"] = ["Title", "Detail", "Auto", "Ok", "Step1", "Step2"],
            ["Background"] = ["Title", "Detail", "Auto", "Step2"],
            ["Startup"] = ["Title", "Detail", "Ok", "Step1", "Step2", "Step3"],
            ["DiskSpace"] = ["Title", "Detail", "Ok", "Step1", "Step2", "Step3"],
            ["Wifi"] = ["Title", "Detail", "Ok", "Step1", "Step2"],
        };
        // Flattens the table into full keys and adds the two shared step keys, which belong to no
        // single stem.
        return keys.SelectMany(kv => kv.Value.Select(x => KeyRoot + kv.Key + "." + x))
            .Append(UseGameModeKey).Append(VSyncOffKey).ToList();
    }
}
