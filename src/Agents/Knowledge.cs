/*
 * Holds the static reference tables that decide how scan findings are labelled and explained, plus
 * three lookup helpers over them. Most string-to-string tables are built by Map from alternating
 * key/value arguments; the sets and the driver-to-product table are built directly with the same
 * ordinal, case-insensitive comparer, so every keyed lookup ignores case. Keys are bare lowercase
 * file names, process names, signer fragments, MAC prefixes or finding ids, and some values pack a
 * display name and a description separated by a vertical bar. VendorProductInstalled matches
 * installed product names against a driver's vendor keywords, TrustedSignerNote labels a signer by
 * substring, and BenignExplanation returns a description only for exact matches in the overlay,
 * injector and anti-cheat tables. The fields are readonly references to mutable collections;
 * nothing in this class modifies them after static initialization.
 */
namespace Bralaria.Agents;

/// <summary>
/// Domain reference data shared by the scanner and the analysis engine.
/// </summary>
internal static class Knowledge
{
    /// <summary>
    /// Turns a flat argument list read as key, value, key, value into a dictionary, so each table
    /// above can be written as adjacent literal pairs instead of initializer syntax. For example,
    /// Map("steam.exe", "Steam overlay", "obs64.exe", "OBS Studio capture") yields two entries. The
    /// returned dictionary is new on every call, so each field owns its own instance.
    /// </summary>
    private static Dictionary<string, string> Map(params string[] pairs)
    {
        // The ordinal case-insensitive comparer makes "Discord.exe" and "discord.exe" the same
        // key. It also means two literal keys that differ only in case would land on one entry
        // rather than two.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The condition i + 1 < Length stops before an unpaired trailing argument. With five
        // arguments, pairs (0,1) and (2,3) are stored, then i = 4 fails 5 < 5, so the fifth string
        // is dropped without an error. The indexer assignment, unlike Add, never throws on a
        // repeated key; the later value simply replaces the earlier one.
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            map[pairs[i]] = pairs[i + 1];
        // Returned as the concrete Dictionary type, so the static readonly fields expose the
        // mutable dictionary itself, not a read-only wrapper.
        return map;
    }

    // --- signing identities recognised as legitimate publishers ---------------
    internal static readonly Dictionary<string, string> TrustedSigners = Map(
        "microsoft","Microsoft Corporation",
        "nvidia","NVIDIA display/driver stack",
        "advanced micro devices","AMD driver stack",
        "intel","Intel driver/platform software",
        "valve","Valve (Steam)",
        "discord","Discord",
        "google","Google",
        "mozilla","Mozilla",
        "logitech","Logitech peripheral software",
        "razer","Razer peripheral software",
        "corsair","Corsair iCUE",
        "steelseries","SteelSeries Engine",
        "epic games","Epic Games launcher / EAC",
        "electronic arts","EA app",
        "riot games","Riot client / Vanguard",
        "battleye","BattlEye anti-cheat",
        "even balance","PunkBuster anti-cheat",
        "faceit","FACEIT anti-cheat",
        "obs","OBS Studio",
        "asus","ASUS system software",
        "asustek","ASUS system software",
        "micro-star","MSI system software",
        "gigabyte","Gigabyte system software",
        "realtek","Realtek drivers",
        "dell","Dell system software",
        "hewlett","HP system software",
        "lenovo","Lenovo system software",
        "vmware","VMware",
        "oracle","Oracle (VirtualBox)",
        "python software foundation","Python runtime",
        "blender","Blender Foundation",
        "medal","Medal.tv",
        "overwolf","Overwolf");

    // --- process names of well-known tools that legitimately hook / overlay ---
    internal static readonly Dictionary<string, string> OverlaySoftware = Map(
        "discord.exe","Discord in-game overlay",
        "steam.exe","Steam overlay",
        "gameoverlayui.exe","Steam overlay renderer",
        "steamwebhelper.exe","Steam embedded browser / overlay",
        "nvcontainer.exe","NVIDIA container (GeForce overlay)",
        "nvidia share.exe","NVIDIA ShadowPlay / GeForce overlay",
        "nvidia overlay.exe","NVIDIA in-game overlay",
        "obs64.exe","OBS Studio capture",
        "obs32.exe","OBS Studio capture",
        "rtss.exe","RivaTuner Statistics Server OSD",
        "msiafterburner.exe","MSI Afterburner monitoring OSD",
        "gamebar.exe","Xbox Game Bar",
        "gamebarftserver.exe","Xbox Game Bar service",
        "epicgameslauncher.exe","Epic Games overlay",
        "eadesktop.exe","EA app overlay",
        "ubisoftconnect.exe","Ubisoft Connect overlay",
        "wallpaper64.exe","Wallpaper Engine",
        "lghub.exe","Logitech G HUB",
        "lghub_agent.exe","Logitech G HUB agent",
        "razer synapse 3.exe","Razer Synapse",
        "icue.exe","Corsair iCUE",
        "medal.exe","Medal.tv clip recorder",
        "overwolf.exe","Overwolf overlay platform",
        "streamlabs obs.exe","Streamlabs Desktop",
        "novascanner.exe","Novacs Scanner (this application)");

    // --- known legitimate DLL injectors / hookers shipped by major vendors -----
    internal static readonly Dictionary<string, string> KnownInjectors = Map(
        "rtsshooks64.dll","RivaTuner Statistics Server OSD hook",
        "rtsshooks.dll","RivaTuner Statistics Server OSD hook",
        "discordhook64.dll","Discord overlay hook",
        "gameoverlayrenderer64.dll","Steam overlay renderer hook",
        "gameoverlayrenderer.dll","Steam overlay renderer hook",
        "nvspcap64.dll","NVIDIA ShadowPlay capture hook",
        "graphics-hook64.dll","OBS game capture hook",
        "graphics-hook32.dll","OBS game capture hook",
        "nahimicosd.dll","Nahimic audio OSD",
        "amdihk64.dll","AMD ReLive overlay hook",
        "medalhook64.dll","Medal.tv capture hook",
        "owclienthook.dll","Overwolf overlay hook",
        "easyanticheat.dll","Easy Anti-Cheat client",
        "beclient_x64.dll","BattlEye client");

    // --- anti-cheat components (their presence explains cheat-vendor artifacts) ---
    internal static readonly Dictionary<string, string> AntiCheatComponents = Map(
        "easyanticheat.sys","Easy Anti-Cheat kernel driver",
        "easyanticheat_eos.sys","Easy Anti-Cheat (EOS) kernel driver",
        "bedaisy.sys","BattlEye kernel driver",
        "vgk.sys","Riot Vanguard kernel driver",
        "vgc.exe","Riot Vanguard service",
        "faceit.sys","FACEIT anti-cheat driver",
        "esea.sys","ESEA anti-cheat driver");

    // --- DRIVERS KNOWN TO BE ABUSED FOR KERNEL EXPLOITATION (BYOVD class) ------
    internal static readonly Dictionary<string, string> VulnerableDrivers = Map(
        "iqvw64e.sys","Intel Ethernet diagnostics driver — arbitrary kernel R/W primitive",
        "rtcore64.sys","MSI Afterburner RTCore — arbitrary physical memory access",
        "gdrv.sys","Gigabyte GDrv — arbitrary kernel R/W, widely abused",
        "gdrv2.sys","Gigabyte GDrv2 — arbitrary kernel R/W",
        "dbutil_2_3.sys","Dell DBUtil — CVE-2021-21551 kernel R/W",
        "dbutildrv2.sys","Dell DBUtil v2 — kernel access primitive",
        "winio.sys","WinIO — direct port/physical memory access",
        "winio64.sys","WinIO64 — direct port/physical memory access",
        "winring0x64.sys","WinRing0 — MSR and physical memory access",
        "winring0.sys","WinRing0 — MSR and physical memory access",
        "asrdrv101.sys","ASRock RGB driver — kernel R/W primitive",
        "asrdrv102.sys","ASRock RGB driver — kernel R/W primitive",
        "atillk64.sys","ATI diagnostics driver — kernel memory access",
        "speedfan.sys","SpeedFan — physical memory access",
        "amifldrv64.sys","AMI firmware driver — physical memory access",
        "piddrv64.sys","Intel PID driver — kernel R/W",
        "nvflash.sys","NVIDIA flash utility driver — physical memory access",
        "phymemx64.sys","PhyMem — physical memory mapping",
        "procexp152.sys","Process Explorer driver (handle manipulation primitive)",
        "mhyprot2.sys","miHoYo anti-cheat driver — the most widely abused signed driver in the public BYOVD corpus; loaded standalone to terminate AV and anti-cheat");

    // --- legitimate software known to ship each of the drivers above -----------
    internal static readonly Dictionary<string, string> DriverShipsWith = Map(
        "rtcore64.sys","MSI Afterburner / RivaTuner Statistics Server",
        "winring0x64.sys","HWiNFO, OpenRGB, LibreHardwareMonitor, most fan and RGB utilities",
        "winring0.sys","HWiNFO, OpenRGB, LibreHardwareMonitor, most fan and RGB utilities",
        "procexp152.sys","Sysinternals Process Explorer",
        "gdrv.sys","Gigabyte APP Center / EasyTune",
        "gdrv2.sys","Gigabyte APP Center / EasyTune",
        "dbutil_2_3.sys","Dell SupportAssist / Dell Update",
        "dbutildrv2.sys","Dell SupportAssist / Dell Update",
        "asrdrv101.sys","ASRock Polychrome RGB",
        "asrdrv102.sys","ASRock Polychrome RGB",
        "speedfan.sys","SpeedFan",
        "iqvw64e.sys","Intel Ethernet diagnostics",
        "nvflash.sys","NVIDIA firmware update utility",
        "mhyprot2.sys","Genshin Impact / Honkai (miHoYo anti-cheat)");

    // Product name keywords of the vendor software that genuinely installs each driver.
    internal static readonly Dictionary<string, string[]> DriverVendorProducts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["rtcore64.sys"] = new[] { "afterburner", "rivatuner", "riva tuner" },
            ["winring0x64.sys"] = new[] { "hwinfo", "openrgb", "librehardwaremonitor", "libre hardware",
                                          "fan control", "fancontrol", "argus monitor", "throttlestop" },
            ["winring0.sys"] = new[] { "hwinfo", "openrgb", "librehardwaremonitor", "libre hardware",
                                       "fan control", "fancontrol", "argus monitor", "throttlestop" },
            ["procexp152.sys"] = new[] { "process explorer", "sysinternals" },
            ["gdrv.sys"] = new[] { "gigabyte", "app center", "easytune" },
            ["gdrv2.sys"] = new[] { "gigabyte", "app center", "easytune" },
            ["dbutil_2_3.sys"] = new[] { "dell" },
            ["dbutildrv2.sys"] = new[] { "dell" },
            ["asrdrv101.sys"] = new[] { "asrock", "polychrome", "a-tuning", "phantom gaming" },
            ["asrdrv102.sys"] = new[] { "asrock", "polychrome", "a-tuning", "phantom gaming" },
            ["speedfan.sys"] = new[] { "speedfan" },
            ["iqvw64e.sys"] = new[] { "intel" },
            ["nvflash.sys"] = new[] { "nvidia" },
            ["mhyprot2.sys"] = new[] { "genshin", "honkai", "mihoyo", "hoyoverse", "hoyoplay" },
        };

    // --- drivers whose presence means a mapper can be LOADED, even if none is running ---
    internal static readonly HashSet<string> KernelMapperVehicles = new(StringComparer.OrdinalIgnoreCase)
    {
        "iqvw64e.sys","winio.sys","winio64.sys","phymemx64.sys",
        "amifldrv64.sys","piddrv64.sys","atillk64.sys"
    };

    // --- well-known cheat / reverse-engineering tooling (policy findings) ------
    internal static readonly Dictionary<string, string> DualUseTools = Map(
        "cheatengine-x86_64.exe","Cheat Engine|memory scanner/debugger; also used for single-player modding and RE study",
        "cheatengine-i386.exe","Cheat Engine|memory scanner/debugger",
        "x64dbg.exe","x64dbg|open-source debugger; standard RE tooling",
        "x32dbg.exe","x32dbg|open-source debugger",
        "ollydbg.exe","OllyDbg|debugger",
        "ida64.exe","IDA Pro|disassembler; professional RE tool",
        "ida.exe","IDA|disassembler",
        "ghidra.exe","Ghidra|NSA-published disassembler",
        "processhacker.exe","Process Hacker|advanced task manager with driver-backed handle access",
        "systeminformer.exe","System Informer|successor to Process Hacker",
        "extremeinjector.exe","Extreme Injector|DLL injector — overwhelmingly used for game cheats",
        "xenos64.exe","Xenos|DLL injector supporting manual mapping",
        "windbg.exe","WinDbg|Microsoft debugger",
        "scylla_x64.exe","Scylla|import reconstruction / process dumping",
        "hxd.exe","HxD|hex editor");

    // name fragments found in cheat distributions and overlay tools
    internal static readonly string[] CheatNameHints =
    {
        "aimbot","wallhack","esp_","_esp","triggerbot","norecoil","no_recoil",
        "cheatloader","cheat_loader","hackloader","injector","unlocker","spoofer","hwidspoof",
        "kmbox","internalcheat","externalcheat"
    };

    // --- virtualization / hypervisor artifacts ---------------------------------
    internal static readonly Dictionary<string, string> VmIndicators = Map(
        "vmware","VMware",
        "virtualbox","Oracle VirtualBox",
        "vbox","Oracle VirtualBox",
        "qemu","QEMU/KVM",
        "kvm","QEMU/KVM",
        "xen","Xen",
        "parallels","Parallels Desktop",
        "virtual machine","generic virtual machine",
        "bochs","Bochs");

    // --- vendor OUI prefixes that only ever appear on virtual hardware ---------
    internal static readonly Dictionary<string, string> VmMacPrefixes = Map(
        "00:05:69","VMware","00:0c:29","VMware","00:1c:14","VMware","00:50:56","VMware",
        "08:00:27","VirtualBox","0a:00:27","VirtualBox",
        "00:15:5d","Hyper-V","00:16:3e","Xen","52:54:00","QEMU/KVM");

    // --- placeholder SMBIOS values that indicate a wiped / spoofed HWID --------
    internal static readonly HashSet<string> GenericSmbiosValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "","to be filled by o.e.m.","system serial number","default string","none","n/a",
        "0","00000000","123456789","serial","chassis serial number","not applicable",
        "unknown","oem","filled by oem","system manufacturer","system product name"
    };

    // --- processes that legitimately allocate RWX for a JIT compiler ----------
    internal static readonly HashSet<string> JitHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe","msedge.exe","firefox.exe","opera.exe","brave.exe",
        "discord.exe","slack.exe","code.exe","devenv.exe","teams.exe",
        "python.exe","pythonw.exe","java.exe","javaw.exe","node.exe",
        "powershell.exe","pwsh.exe","steamwebhelper.exe","electron.exe",
        "msedgewebview2.exe","blender.exe","unity.exe","obs64.exe",
        "spotify.exe","whatsapp.exe","onedrive.exe","searchapp.exe",
        "widgets.exe","explorer.exe","windowsterminal.exe","novascanner.exe"
    };

    // --- system-only process names; user-writable copies of these are evasion --
    internal static readonly HashSet<string> SystemOnlyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe","lsass.exe","csrss.exe","services.exe","winlogon.exe",
        "smss.exe","wininit.exe","spoolsv.exe","conhost.exe","dwm.exe",
        "taskhostw.exe","rundll32.exe"
    };

    // --- per-finding explanations: what a signal means, not merely that it occurred ---
    // Keyed by the stable finding id.
    internal static readonly Dictionary<string, string> ResearchNotes = Map(
        "file_scan",
            "A deep-scan hit means a file on this disk matched by name, by SHA-256 against a known cheat build, or by an embedded content signature. The three are not equal evidence. A hash match identifies a specific known binary and is close to conclusive that it was here; a content-signature match means the file contains strings a cheat embeds, which also describes its own documentation, a video of it, a browser cache entry or an unpacked archive; a filename match alone is the weakest form and is trivially defeated by renaming. Presence on disk is also not execution — prefetch, process and event-log evidence is what distinguishes a file that sat in Downloads from one that ran.",
        "manual_map",
            "Manually mapped modules are PE images written into a process with VirtualAllocEx/WriteProcessMemory instead of LoadLibrary, so they never appear in the PEB loader lists that Task Manager and most tools read. Legitimate software has essentially no reason to hide from the loader; packers, some DRM and a few EDR agents are the exceptions. JIT compilers allocate similar memory, which is why the PE header check and the runtime exclusions matter.",
        "unbacked_memory",
            "Private committed memory marked executable with no PE header at its base. Every JIT engine on the platform — .NET, V8/Chromium, Java, LuaJIT — produces exactly this, as do runtime-generated thunks. Recorded as corroboration only.",
        "rwx_memory",
            "RWX (PAGE_EXECUTE_READWRITE) memory is writable and executable at once, which compilers never need for static code. It is the normal state for JIT engines and for shellcode staging alike, so it only means something once JIT hosts are excluded.",
        "inline_hook",
            "An inline hook overwrites the first bytes of a function with a jump. On x64 Windows, ntdll syscall stubs begin 4C 8B D1 B8 (mov r10,rcx; mov eax,ssn); anything else at offset 0 means someone redirected the stub. Endpoint security, sandboxes, overlay software and anti-cheat clients all hook legitimately, so a hook is a question, not an answer.",
        "vulnerable_driver",
            "A signed-but-vulnerable driver gives user-mode code an arbitrary kernel read/write primitive while satisfying Driver Signature Enforcement. This 'bring your own vulnerable driver' pattern is documented as MITRE ATT&CK T1068 and is the standard way modern cheats and rootkits reach kernel memory — Microsoft's vulnerable driver blocklist exists for it. Some of these drivers also ship with genuine vendor utilities.",
        "unsigned_driver",
            "A running driver that fails Authenticode verification either had its file replaced after installation or loaded while signature enforcement was disabled. Under normal enforcement this state should be impossible.",
        "code_integrity",
            "Boot flags testsigning / nointegritychecks disable Driver Signature Enforcement, allowing unsigned kernel drivers to load. Developers set these deliberately; so do cheat loaders that cannot obtain a signature. The flag alone does not indicate cheating but it removes the main barrier to kernel-level cheats.",
        "overlay",
            "Overlays are layered (WS_EX_LAYERED), topmost and often click-through (WS_EX_TRANSPARENT) windows drawn over a game. Cheat ESP renders this way, and so does every chat, capture, monitoring and storefront overlay a normal gamer installs. The discriminator is the owning process' identity and signature, not the window style.",
        "thread_anomaly",
            "A thread whose Win32 start address falls outside every mapped module is executing code with no file on disk — the expected result of CreateRemoteThread into injected shellcode, or of a manually mapped module's entry point. JIT-compiled code and some thread pools also produce this, so it corroborates rather than proves.",
        "foreign_module",
            "An unsigned DLL loaded from a user-writable directory into another process is the plainest form of injection. It is also how a great deal of ordinary indie, open-source and in-house software ships, since certificates cost money. Weight this by what it is loaded into, not by the fact of being unsigned.",
        "hwid",
            "Hardware ID spoofers rewrite SMBIOS/disk/MAC identifiers so a banned machine reports as new hardware. Indicators are placeholder or inconsistent identifiers. OEMs genuinely ship blank fields and VMs report synthetic ones, so this needs corroboration.",
        "virtualization",
            "Running a game inside a VM lets a cheat live outside the guest where in-guest anti-cheat cannot see it. VM artifacts are conclusive evidence of a hypervisor but not of cheating — the machine may simply be a VM, and Hyper-V/VBS is on by default on many Windows 11 installs.",
        "dual_use",
            "Debuggers, memory scanners and injectors are the working tools of reverse engineers, modders and security researchers. Their presence is policy-relevant for competitive play but is not technical evidence of cheating unless one was attached to a protected process.",
        "masquerade",
            "Naming a binary after a trusted system process (T1036.005) exploits the fact that users and some tools identify processes by name. Windows system images always load from fixed locations, so a name/path mismatch is unambiguous.",
        "phantom_module",
            "A module deleted from disk after loading (T1070.004) keeps executing while defeating any file-based scan. Self-updating applications and uninstallers produce the same state transiently.",
        "unsigned_process",
            "Authenticode signing is voluntary and costs money, so a large amount of legitimate software ships unsigned. An unsigned image is only interesting in combination with where it runs from and what it does.",
        "service_persistence",
            "A service whose image sits in a user-writable directory can be replaced without elevation, turning a normal user compromise into a privileged one (T1543.003).",
        "autorun",
            "Run/RunOnce values execute at logon and are the oldest persistence mechanism on Windows (T1547.001). Almost every installed application uses them legitimately.",
        "scheduled_task",
            "Scheduled tasks execute on triggers with configurable privilege (T1053.005). Updaters for user-installed software live here in bulk.",
        "startup_item",
            "The Startup folder runs its contents at logon. It is user-writable by design and full of legitimate shortcuts on a typical machine.",
        "hidden_process",
            "A window whose owning process ID does not resolve suggests the process list is incomplete. Rootkits hide processes deliberately (T1564); ordinary process churn between two enumerations does it accidentally.",
        "suspicious_filename",
            "File names are chosen by whoever created the file and carry no authority about the contents. A weak corroborating signal only.",
        "suspicious_launch",
            "Script hosts spawning executables out of temporary directories is a standard loader chain (T1059), and also what build scripts, installers and developer tooling do.",
        "handle_outlier",
            "A large handle count can indicate a process holding handles to many others, which is what memory-editing tools do. Browsers and IDEs hold thousands legitimately.",
        "platform_integrity",
            "Secure Boot verifies the boot chain against firmware-held keys. Without it, bootkits and pre-OS hypervisors become possible, which is why some anti-cheat products require it. Dual-boot and older hardware commonly run without it.",
        "clock_anomaly",
            "Process creation times earlier than the recorded boot time indicate the system clock moved. NTP corrections and time-zone changes do this constantly; deliberate manipulation defeats time-based limits.",
        "anticheat_present",
            "Recorded for context: an installed anti-cheat product explains kernel drivers, syscall hooks and cross-process handle activity that would otherwise look alarming.");

    /// <summary>
    /// Reports whether any installed product name contains any keyword that DriverVendorProducts
    /// lists for the given driver, which lets a vulnerable-driver finding be attributed to the
    /// genuine vendor utility. The driver argument must be a bare file name such as "rtcore64.sys",
    /// because the table is keyed that way and a full path would miss. Worked example:
    /// "rtcore64.sys" with an installed product "MSI Afterburner 4.x" matches the keyword
    /// "afterburner" and returns true.
    /// </summary>
    internal static bool VendorProductInstalled(string driverBaseName, IEnumerable<string> installedProducts)
    {
        // A driver with no keyword list, such as "winio.sys", which appears in VulnerableDrivers
        // but not here, returns false immediately. No installed product can then vouch for it.
        if (!DriverVendorProducts.TryGetValue(driverBaseName, out var keywords)) return false;
        // Products are the outer loop and keywords the inner loop, and the first containment hit
        // returns true, so the cost is at most products times keywords comparisons. Matching is
        // substring and case-insensitive, so a one-word keyword like "dell", "intel" or "nvidia"
        // matches any product name that includes it anywhere, for instance an "Intel Graphics
        // Command Center" entry satisfies "iqvw64e.sys".
        foreach (var product in installedProducts)
            foreach (var keyword in keywords)
                if (product.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    return true;
        // Also reached when installedProducts is empty, so an empty inventory can never explain a
        // driver.
        return false;
    }

    /// <summary>
    /// Maps a certificate signer string to a short publisher description by scanning TrustedSigners
    /// for a key contained in the signer. Worked example: "Microsoft Windows Hardware Compatibility
    /// Publisher" lowercases to text containing "microsoft", so the result is "Microsoft
    /// Corporation". An empty result means no known publisher was recognised.
    /// </summary>
    internal static string TrustedSignerNote(string signer)
    {
        // Null, empty and whitespace-only signers return the empty string before any lowercasing.
        // Returning early avoids calling ToLowerInvariant on null.
        if (string.IsNullOrWhiteSpace(signer)) return "";
        // The dictionary's case-insensitive comparer only applies to exact key lookups, not to
        // Contains. Lowercasing both sides with the invariant culture is what makes this substring
        // test ignore case.
        var low = signer.ToLowerInvariant();
        // Every entry is tried in the dictionary's enumeration order, and the first contained key
        // decides the result. When a signer contains several keys, for example both "asus" and
        // "asustek" in "ASUSTeK Computer Inc.", whichever comes first is used. In that case both
        // keys map to the same text. Because matching is by substring, a key also matches inside a
        // longer word of the signer name.
        foreach (var kv in TrustedSigners)
            if (low.Contains(kv.Key.ToLowerInvariant())) return kv.Value;
        // No key occurred in the signer, so the same empty string as the blank-input case signals
        // that no publisher was recognised.
        return "";
    }

    /// <summary>
    /// Short explanation for a finding's subject, if this tool recognises it as legitimate
    /// context. Returns empty when it has nothing to say.
    /// </summary>
    internal static string BenignExplanation(string? subject)
    {
        // Blank or null subjects have nothing to look up and get the empty string, the same value
        // used for an unknown subject, so callers cannot tell the two apart.
        if (string.IsNullOrWhiteSpace(subject)) return "";
        // Unlike TrustedSignerNote, these are exact, case-insensitive key lookups: "Discord.exe"
        // returns "Discord in-game overlay", but a full path or a name with extra characters finds
        // nothing. Overlay process names are checked first.
        if (OverlaySoftware.TryGetValue(subject, out var o)) return o;
        // Then vendor hook DLLs, for example "graphics-hook64.dll" returns "OBS game capture
        // hook". The keys in the three consulted tables do not overlap (.exe names, .dll names,
        // and anti-cheat .sys/.exe names), so the order of these checks does not change any
        // current result.
        if (KnownInjectors.TryGetValue(subject, out var i)) return i;
        // Anti-cheat drivers and services come last, for example "vgk.sys" returns "Riot Vanguard
        // kernel driver". "easyanticheat.dll" is answered by the injector table above and
        // "easyanticheat.sys" here, since the two are distinct keys.
        if (AntiCheatComponents.TryGetValue(subject, out var a)) return a;
        // VulnerableDrivers, DualUseTools, JitHosts and the other tables are not consulted. A name
        // found only there, such as "rtcore64.sys" or "x64dbg.exe", gets an empty explanation from
        // this method.
        return "";
    }
}
