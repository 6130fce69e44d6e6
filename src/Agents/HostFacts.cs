/*
 * Collects Windows host state and keeps each collection in a thread-safe Lazy snapshot until Reset
 * swaps in fresh ones. The snapshots cover processes, loaded modules per process, drivers,
 * services, Run-key autoruns, installed product names, startup-folder files, scheduled-task
 * commands, recently written executables in user folders, hardware and OS identity, and bcdedit
 * boot settings. The path helpers remove extended-length prefixes and test whether a path lies
 * under user-writable or system roots, using a lowercase ordinal prefix match that requires a
 * separator boundary. ModulesByPid reads Processes, so it triggers process collection first.
 * Authenticode results are cached per path. Collection failures are swallowed, so each snapshot
 * holds whatever could be read and may be empty.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.Win32;
using EnumerationOptions = System.IO.EnumerationOptions;

namespace Bralaria.Agents
{
    // ── Host model evidence ────────────────────────────────────────────────
    // Shared process tree, loaded-module list, Authenticode result cache, driver list.
    // Collected once and reused until Reset.
    internal static class HostFacts
    {
        /// <summary>
        /// Falls back to C:\Windows when SystemRoot is unset. The scheduled-task folder and bcdedit
        /// are located from this value.
        /// </summary>
        internal static readonly string WinDir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";

        private static string[] BuildUserWritableRoots()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roots = new List<string?>
            {
                Path.GetTempPath(),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetEnvironmentVariable("PUBLIC"),
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Downloads"),
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Desktop"),
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Documents"),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            };
            return roots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r!.TrimEnd('\\').ToLowerInvariant()).Distinct().ToArray();
        }

        /// <summary>
        /// Computed once at type initialization. Reset does not rebuild it, so later changes to the
        /// environment are not picked up.
        /// </summary>
        private static readonly string[] UserWritableRoots = BuildUserWritableRoots();
        /// <summary>
        /// Uses the same lowercase, no-trailing-separator form as UserWritableRoots. If a variable
        /// is unset, the hard-coded default path is used instead.
        /// </summary>
        private static readonly string[] SystemRoots =
        {
            (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows").TrimEnd('\\').ToLowerInvariant(),
            (Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files").TrimEnd('\\').ToLowerInvariant(),
            (Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)").TrimEnd('\\').ToLowerInvariant(),
        };

        /// <summary>
        /// Both arguments must already be lowercased, and root must have no trailing separator.
        /// Equal length means an exact match. A longer path must have a separator right after the
        /// root, so "c:\windows2\x" is not under "c:\windows", while "c:\windows\x" and
        /// "c:\windows\" are.
        /// </summary>
        internal static bool IsUnder(string normalizedLowerPath, string root) =>
            normalizedLowerPath.Length == root.Length
                ? string.Equals(normalizedLowerPath, root, StringComparison.Ordinal)
                : normalizedLowerPath.Length > root.Length
                    && normalizedLowerPath[root.Length] == Path.DirectorySeparatorChar
                    && normalizedLowerPath.StartsWith(root, StringComparison.Ordinal);

        /// <summary>
        /// Blank input becomes "". Only surrounding whitespace is trimmed and case is kept.
        /// Examples: "\\?\C:\x" gives "C:\x", "\??\C:\x" gives "C:\x", and "\\?\UNC\srv\share"
        /// gives "\\srv\share", where Substring(8) removes the eight prefix characters.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            path = path.Trim();
            // Must be checked before the plain "\\?\" prefix. Otherwise that branch would match
            // first and leave "UNC\srv\share".
            if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path.Substring(4);
            if (path.StartsWith(@"\??\", StringComparison.Ordinal)) return path.Substring(4);
            return path;
        }

        /// <summary>
        /// Relative paths such as "x.exe" return false because there is no root to compare.
        /// Invariant lowercasing matches the form stored in UserWritableRoots.
        /// </summary>
        internal static bool IsUserWritablePath(string path)
        {
            path = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
            string norm = path.ToLowerInvariant();
            return UserWritableRoots.Any(r => IsUnder(norm, r));
        }

        /// <summary>
        /// Follows the same rules as IsUserWritablePath, but tests against the Windows and both
        /// Program Files roots.
        /// </summary>
        internal static bool IsSystemPath(string path)
        {
            path = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
            string norm = path.ToLowerInvariant();
            return SystemRoots.Any(r => IsUnder(norm, r));
        }

        // Strips command-line arguments ("C:\x.exe" /flag, C:\x.exe -x) and expands env vars.
        internal static string FirstToken(string command)
        {
            // Blank input gives "". After trimming, the first character is never a space, so the
            // unquoted branch finds either a space at an index above zero or none at all.
            if (string.IsNullOrWhiteSpace(command)) return "";
            command = command.Trim();
            string first;
            // A quoted command takes the text up to the next quote. If there is no closing quote,
            // it takes everything after the opening quote. Example: "\"C:\Program Files\a.exe\"
            // /s" gives "C:\Program Files\a.exe".
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                first = end > 0 ? command.Substring(1, end - 1) : command.Substring(1);
            }
            else
            {
                // An unquoted path that contains spaces is cut at the first space, so C:\Program
                // Files\a.exe gives "C:\Program".
                int space = command.IndexOf(' ');
                first = space > 0 ? command.Substring(0, space) : command;
            }
            // Expands tokens such as %SystemRoot%\x.exe. If expansion throws, the trimmed token is
            // returned unexpanded.
            try { return Environment.ExpandEnvironmentVariables(first.Trim()); } catch { return first.Trim(); }
        }

        /// <summary>
        /// ExecutionAndPublication makes concurrent first readers run CollectProcesses once and
        /// share its result. The field is not readonly because Reset replaces it.
        /// </summary>
        private static Lazy<List<ProcInfo>> _processes = new(CollectProcesses, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Every caller receives the same list instance until Reset, so a change made by one caller
        /// is seen by all.
        /// </summary>
        internal static List<ProcInfo> Processes => _processes.Value;

        /// <summary>
        /// Merges two sources keyed by pid. WMI supplies parent pid, executable path, command line
        /// and start time. The Process API then adds any pids WMI missed and fills in thread count,
        /// handle count and working set. If the WMI query fails entirely, the second pass still
        /// produces entries. The output follows dictionary order, not pid order.
        /// </summary>
        private static List<ProcInfo> CollectProcesses()
        {
            var byPid = new Dictionary<int, ProcInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine, CreationDate FROM Win32_Process");
                foreach (ManagementObject mo in searcher.Get())
                {
                    try
                    {
                        int pid = Convert.ToInt32(mo["ProcessId"]);
                        // Stays default(DateTime) when CreationDate is missing or its DMTF string
                        // fails to convert.
                        DateTime created = default;
                        try
                        {
                            string? cds = mo["CreationDate"] as string;
                            if (!string.IsNullOrEmpty(cds)) created = ManagementDateTimeConverter.ToDateTime(cds);
                        }
                        catch { }

                        // Assignment by index means a repeated pid replaces the earlier row. The
                        // executable path is normalized here so later path checks can use it
                        // directly.
                        byPid[pid] = new ProcInfo
                        {
                            Pid = pid,
                            Ppid = Convert.ToInt32(mo["ParentProcessId"] ?? 0),
                            Name = mo["Name"] as string ?? "",
                            Exe = NormalizePath(mo["ExecutablePath"] as string ?? ""),
                            CommandLine = mo["CommandLine"] as string ?? "",
                            CreateTime = created,
                        };
                    }
                    catch { }
                }
            }
            catch { }
            // Process snapshot adds missing processes plus thread/handle counts and working set.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // ProcessName has no extension, so ".exe" is appended to match the WMI Name
                    // form. Exe and CommandLine are not set for processes added here.
                    if (!byPid.TryGetValue(p.Id, out ProcInfo? info)) { info = new ProcInfo { Pid = p.Id, Name = p.ProcessName + ".exe" }; byPid[p.Id] = info; }
                    // Reading these properties can throw for exited or protected processes. The
                    // catch leaves whichever counters were already assigned.
                    info.Threads = p.Threads.Count;
                    info.Handles = p.HandleCount;
                    info.WorkingSet = p.WorkingSet64;
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
            return byPid.Values.ToList();
        }

        private static Lazy<Dictionary<int, List<string>>> _modules = new(CollectModules, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static Dictionary<int, List<string>> ModulesByPid => _modules.Value;

        /// <summary>
        /// Reading Processes here triggers process collection. Every pid gets an entry. If the
        /// process has exited or access is denied, GetProcessById or Modules throws and the entry
        /// stays an empty list.
        /// </summary>
        private static Dictionary<int, List<string>> CollectModules()
        {
            var map = new Dictionary<int, List<string>>();
            foreach (var proc in Processes)
            {
                var mods = new List<string>();
                try
                {
                    using Process p = Process.GetProcessById(proc.Pid);
                    foreach (ProcessModule m in p.Modules)
                    {
                        try { string f = m.FileName; if (!string.IsNullOrEmpty(f)) mods.Add(f); } catch { }
                    }
                }
                catch { }
                // Module paths are deduplicated case-insensitively. Pids cannot repeat because
                // Processes comes from a pid-keyed dictionary.
                map[proc.Pid] = mods.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            return map;
        }

        /// <summary>
        /// Keyed by the normalized path, case-insensitively, so "C:\A.dll" and "c:\a.dll" share one
        /// result. Every outcome, including "Missing", stays cached until Reset.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SignatureInfo> _signatures = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A blank path returns a new, uncached SignatureInfo. For concurrent first calls on one
        /// path, GetOrAdd may run the factory more than once, but only one result is stored.
        /// </summary>
        internal static SignatureInfo Signature(string path)
        {
            path = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(path)) return new SignatureInfo();
            return _signatures.GetOrAdd(path, p =>
            {
                var info = new SignatureInfo();
                try
                {
                    if (!File.Exists(p)) { info.Status = "Missing"; return info; }
                    // hr is matched against the codes below. Zero means Valid, and any nonzero
                    // code not listed becomes Untrusted. The catalog path reported by the call is
                    // kept on the result.
                    int hr = NativeMethods.VerifyFileFull(p, out string? catalog);
                    info.Catalog = catalog;
                    info.Status = hr switch
                    {
                        0 => "Valid",
                        NativeMethods.TrustENoSignature => "NotSigned",
                        unchecked((int)0x80096010) => "HashMismatch", // TRUST_E_BAD_DIGEST
                        unchecked((int)0x800B0001) => "Unknown",      // TRUST_E_PROVIDER_UNKNOWN
                        unchecked((int)0x800B0003) => "Unknown",      // TRUST_E_SUBJECT_FORM_UNKNOWN
                        _ => "Untrusted",
                    };
                    // The signer is read only when a signature was evaluated. For NotSigned,
                    // Unknown and Missing, Signer is left at its default.
                    if (info.Status == "Valid" || info.Status == "Untrusted" || info.Status == "HashMismatch")
                        info.Signer = ReadSignerName(p, info.Catalog);
                }
                catch { info.Status = "Unknown"; }
                return info;
            });
        }

        // Subject CN of the file or its catalog.
        internal static string ReadSignerName(string filePath, string? catalogPath)
        {
            // When a catalog path was reported, the signer certificate comes from the catalog file
            // instead of the file itself. Any failure, such as a target with no embedded
            // signature, yields "".
            string target = string.IsNullOrEmpty(catalogPath) ? filePath : catalogPath;
            try
            {
                using var cert = X509Certificate.CreateFromSignedFile(target);
                using var cert2 = new X509Certificate2(cert);
                return cert2.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Both go through the Signature cache, so repeated checks of one path cost one
        /// verification until Reset.
        /// </summary>
        internal static bool SignatureIsBad(string path) => Signature(path).IsBad;
        internal static bool SignatureIsValid(string path) => Signature(path).IsValid;

        /// <summary>
        /// Each driver is a row of property name to string. Null WMI values become "".
        /// </summary>
        private static Lazy<List<Dictionary<string, string>>> _drivers = new(() => Wmi("SELECT Name, DisplayName, PathName, State, StartMode FROM Win32_SystemDriver"), LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<Dictionary<string, string>> Drivers => _drivers.Value;

        private static Lazy<List<Dictionary<string, string>>> _services = new(() => Wmi("SELECT Name, DisplayName, PathName, State, StartMode, StartName FROM Win32_Service"), LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<Dictionary<string, string>> Services => _services.Value;

        /// <summary>
        /// Each row holds every returned property under a case-insensitive key. Because the catch
        /// wraps the whole loop, a failure partway through keeps the rows already read. A bad query
        /// or unavailable WMI gives an empty list.
        /// </summary>
        private static List<Dictionary<string, string>> Wmi(string query)
        {
            var rows = new List<Dictionary<string, string>>();
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject mo in searcher.Get())
                {
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData pd in mo.Properties) row[pd.Name] = pd.Value?.ToString() ?? "";
                    rows.Add(row);
                }
            }
            catch { }
            return rows;
        }

        private static Lazy<List<AutorunInfo>> _autoruns = new(CollectAutoruns, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<AutorunInfo> Autoruns => _autoruns.Value;

        /// <summary>
        /// Reads every value under the Run and RunOnce keys of HKLM and HKCU, plus the WOW6432Node
        /// Run key. A key that is absent is skipped. An access error on one key skips only that
        /// key.
        /// </summary>
        private static List<AutorunInfo> CollectAutoruns()
        {
            var list = new List<AutorunInfo>();
            var runKeys = new (RegistryKey Root, string Path)[]
            {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
                (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
                (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
            };
            foreach (var (root, path) in runKeys)
            {
                try
                {
                    using RegistryKey? key = root.OpenSubKey(path);
                    if (key is null) continue;
                    foreach (string name in key.GetValueNames())
                        list.Add(new AutorunInfo { Key = root.Name + @"\" + path, Name = name, Value = key.GetValue(name)?.ToString() ?? "" });
                }
                catch { }
            }
            return list;
        }

        private static Lazy<List<string>> _installedProducts = new(CollectInstalledProducts, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<string> InstalledProducts => _installedProducts.Value;

        /// <summary>
        /// Gathers the DisplayName of each Uninstall subkey across the native, WOW6432Node and
        /// per-user roots. Names are lowercased, and subkeys without a DisplayName are skipped.
        /// Duplicates are kept, so a product registered in two roots appears twice.
        /// </summary>
        private static List<string> CollectInstalledProducts()
        {
            var names = new List<string>();
            var roots = new (RegistryKey Root, string Path)[]
            {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            };
            foreach (var (root, path) in roots)
            {
                try
                {
                    using RegistryKey? uninstall = root.OpenSubKey(path);
                    if (uninstall is null) continue;
                    foreach (string sub in uninstall.GetSubKeyNames())
                    {
                        try
                        {
                            using RegistryKey? key = uninstall.OpenSubKey(sub);
                            string name = key?.GetValue("DisplayName")?.ToString() ?? "";
                            if (name.Length > 0) names.Add(name.ToLowerInvariant());
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return names;
        }

        private static Lazy<List<string>> _startupFiles = new(CollectStartupFiles, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<string> StartupFiles => _startupFiles.Value;

        /// <summary>
        /// Lists files directly inside the per-user and all-users Startup folders, not their
        /// subfolders. An empty folder path fails Directory.Exists and is skipped.
        /// </summary>
        private static List<string> CollectStartupFiles()
        {
            var files = new List<string>();
            var folders = new[]
            {
                Environment.SpecialFolder.Startup,
                Environment.SpecialFolder.CommonStartup,
            };
            foreach (Environment.SpecialFolder f in folders)
            {
                try
                {
                    string dir = Environment.GetFolderPath(f);
                    if (Directory.Exists(dir)) files.AddRange(Directory.GetFiles(dir));
                }
                catch { }
            }
            return files;
        }

        private static Lazy<List<TaskInfo>> _tasks = new(CollectScheduledTasks, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<TaskInfo> ScheduledTasks => _tasks.Value;

        /// <summary>
        /// Parses task XML files under System32\Tasks recursively, stopping after the first 2000
        /// files. Files that fail to load as XML are skipped by the catch. Tasks without an Exec
        /// action are skipped, and only the first Exec element of each task is recorded.
        /// </summary>
        private static List<TaskInfo> CollectScheduledTasks()
        {
            var list = new List<TaskInfo>();
            string root = Path.Combine(WinDir, "System32", "Tasks");
            if (!Directory.Exists(root)) return list;
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories); } catch { return list; }

            foreach (string file in files.Take(2000))
            {
                try
                {
                    XDocument doc = XDocument.Load(file);
                    // Lookups use the root element's namespace. A document with no namespace gets
                    // XNamespace.None, which is not null, so it still proceeds.
                    XNamespace? ns = doc.Root?.Name.Namespace;
                    if (ns is null) continue;
                    XElement? exec = doc.Descendants(ns + "Exec").FirstOrDefault();
                    if (exec is null) continue;
                    string? dir = Path.GetDirectoryName(file);
                    list.Add(new TaskInfo
                    {
                        Name = Path.GetFileName(file),
                        Path = (dir ?? root).Length > root.Length ? dir!.Substring(root.Length) : "",
                        Execute = exec.Element(ns + "Command")?.Value?.Trim() ?? "",
                        Arguments = exec.Element(ns + "Arguments")?.Value?.Trim() ?? "",
                    });
                }
                catch { }
            }
            return list;
        }

        private static Lazy<List<string>> _tempExecutables = new(CollectTempExecutables, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static List<string> TempExecutables => _tempExecutables.Value;

        /// <summary>
        /// Finds .exe, .dll and .sys files written within the last 14 days, by local time, in temp,
        /// Downloads and Desktop. Missing roots are filtered out. Trimming the temp path's
        /// separator lets Distinct fold it together with LocalAppData\Temp when both name the same
        /// folder.
        /// </summary>
        private static List<string> CollectTempExecutables()
        {
            var files = new List<string>();
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roots = new[]
            {
                Path.TrimEndingDirectorySeparator(Path.GetTempPath()),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
                Path.Combine(user, "Downloads"),
                Path.Combine(user, "Desktop"),
            }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);

            var cutoff = DateTime.Now.AddDays(-14);
            foreach (string root in roots)
            {
                try
                {
                    // Searches at most two subfolder levels below each root. Inaccessible entries
                    // are ignored, and reparse points are skipped so junctions are not followed
                    // out of the root.
                    var opts = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                    foreach (string f in Directory.EnumerateFiles(root, "*", opts))
                    {
                        string ext = Path.GetExtension(f);
                        if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) || ext.Equals(".sys", StringComparison.OrdinalIgnoreCase))
                        {
                            try { if (File.GetLastWriteTime(f) > cutoff) files.Add(f); } catch { }
                            // The check runs after every file with a matching extension, even an
                            // old one. The scan returns as soon as 1501 recent files are
                            // collected, leaving any remaining roots unscanned.
                            if (files.Count > 1500) return files;
                        }
                    }
                }
                catch { }
            }
            return files;
        }

        // Firmware / OS identity (manufacturer, model, serials, network adapters) from WMI.
        private static Lazy<Dictionary<string, string>> _systemInfo = new(CollectSystemInfo, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static Dictionary<string, string> SystemInfo => _systemInfo.Value;

        /// <summary>
        /// First copies only the first row of each query and stores its fields under new names. For
        /// example, BIOS "Manufacturer" becomes "BiosVendor" so it does not overwrite the
        /// computer's "Manufacturer". A query with no rows leaves its keys absent, and a missing
        /// property becomes "".
        /// </summary>
        private static Dictionary<string, string> CollectSystemInfo()
        {
            var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void First(string query, params (string Src, string Key)[] fields)
            {
                foreach (Dictionary<string, string> r in Wmi(query))
                {
                    foreach ((string src, string key) in fields) info[key] = r.TryGetValue(src, out string? v) ? v : "";
                    break;
                }
            }
            First("SELECT Manufacturer, Model FROM Win32_ComputerSystem", ("Manufacturer", "Manufacturer"), ("Model", "Model"));
            First("SELECT SerialNumber, Manufacturer FROM Win32_BIOS", ("SerialNumber", "BiosSerial"), ("Manufacturer", "BiosVendor"));
            First("SELECT SerialNumber, Product FROM Win32_BaseBoard", ("SerialNumber", "BoardSerial"), ("Product", "BoardProduct"));
            First("SELECT Caption, Version FROM Win32_OperatingSystem", ("Caption", "OsCaption"), ("Version", "OsVersion"));
            // Non-blank disk serials are joined with ";". This key is always present, possibly as
            // "".
            info["DiskSerials"] = string.Join(";", Wmi("SELECT SerialNumber FROM Win32_DiskDrive").Select(r => r.TryGetValue("SerialNumber", out string? v) ? v : "").Where(s => !string.IsNullOrWhiteSpace(s)));
            // Each adapter that has a MAC address contributes "Name|MACAddress", joined with ";".
            // Adapters without a MAC are dropped. This key is always present.
            info["Nics"] = string.Join(";", Wmi("SELECT Name, MACAddress FROM Win32_NetworkAdapter").Where(r => r.TryGetValue("MACAddress", out string? v) && !string.IsNullOrWhiteSpace(v)).Select(r => r.GetValueOrDefault("Name", "") + "|" + r.GetValueOrDefault("MACAddress", "")));
            return info;
        }

        // Boot code-integrity and debug settings read from bcdedit: testsigning,
        // nointegritychecks, debug and hypervisorlaunchtype. A missing key means the
        // setting was not listed; "error" holds bcdedit's failure message.
        private static Lazy<Dictionary<string, string>> _codeIntegrity = new(CollectCodeIntegrity, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static Dictionary<string, string> CodeIntegrity => _codeIntegrity.Value;

        /// <summary>
        /// Runs bcdedit /enum {current} with no window. Stdout and stderr are read asynchronously
        /// from the start, so neither pipe fills up and stalls the child while waiting.
        /// </summary>
        private static Dictionary<string, string> CollectCodeIntegrity()
        {
            var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(WinDir, "System32", "bcdedit.exe"), "/enum {current}")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                using Process? p = Process.Start(psi);
                if (p is null) return info;
                Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                Task<string> errTask = p.StandardError.ReadToEndAsync();
                // Waits up to 20 seconds. On timeout, the process tree is killed and an "error"
                // entry is returned without reading any output.
                if (!p.WaitForExit(20000)) { try { p.Kill(true); } catch { }; info["error"] = "bcdedit did not exit within 20s"; return info; }
                string output = "", error = "";
                // After exit, each stream read gets up to 5 seconds. A read that times out or
                // fails leaves its text empty.
                try { if (outTask.Wait(5000)) output = outTask.Result; } catch { }
                try { if (errTask.Wait(5000)) error = errTask.Result; } catch { }
                // Empty stdout means no "available" key, plus an "error" key only if stderr had
                // text.
                if (string.IsNullOrWhiteSpace(output))
                {
                    if (!string.IsNullOrWhiteSpace(error)) info["error"] = error.Trim();
                    return info;
                }
                info["available"] = "yes";
                foreach (string line in output.Split('\n'))
                {
                    string l = line.Trim();
                    // Matches by line prefix, so any line starting with a key counts and a later
                    // match overwrites an earlier one. The last token is stored, e.g. "testsigning
                    // Yes" gives "Yes". A line holding only the key stores "off".
                    foreach (string key in new[] { "testsigning", "nointegritychecks", "debug", "hypervisorlaunchtype" })
                        if (l.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            info[key] = parts.Length > 1 ? parts[^1] : "off";
                        }
                }
            }
            catch { }
            return info;
        }

        /// <summary>
        /// Evaluated on every read, not cached, and not touched by Reset.
        /// </summary>
        internal static bool IsAdmin => NativeMethods.IsAdmin();

        internal static DateTime BootTime
        {
            // Subtracts the uptime in milliseconds from the current local time. Example: 3,600,000
            // ms of uptime gives one hour before now. It is recomputed on each read, so two reads
            // can differ slightly.
            get { try { return DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64); } catch { return DateTime.Now; } }
        }

        // Collect the core snapshots now; later reads are cache hits.
        internal static void Prewarm()
        {
            // Only these four snapshots are collected. ModulesByPid reads Processes itself, so the
            // order does not matter, and every other snapshot stays lazy until first read.
            _ = Processes; _ = ModulesByPid; _ = Drivers; _ = Services;
        }

        // Drop every memoized snapshot and Authenticode cache entry so the
        // evidence is recollected from scratch on the next read.
        internal static void Reset()
        {
            // Collections already returned to callers are not changed, so callers holding them
            // keep the old data. WinDir and the two root arrays are not recomputed.
            _signatures.Clear();
            _processes = NewLazy<List<ProcInfo>>(CollectProcesses);
            _modules = NewLazy<Dictionary<int, List<string>>>(CollectModules);
            // These queries must stay identical to the field initializers so a reset snapshot has
            // the same columns.
            _drivers = NewLazy<List<Dictionary<string, string>>>(() => Wmi("SELECT Name, DisplayName, PathName, State, StartMode FROM Win32_SystemDriver"));
            _services = NewLazy<List<Dictionary<string, string>>>(() => Wmi("SELECT Name, DisplayName, PathName, State, StartMode, StartName FROM Win32_Service"));
            _autoruns = NewLazy<List<AutorunInfo>>(CollectAutoruns);
            _installedProducts = NewLazy<List<string>>(CollectInstalledProducts);
            _startupFiles = NewLazy<List<string>>(CollectStartupFiles);
            _tasks = NewLazy<List<TaskInfo>>(CollectScheduledTasks);
            _tempExecutables = NewLazy<List<string>>(CollectTempExecutables);
            _systemInfo = NewLazy<Dictionary<string, string>>(CollectSystemInfo);
            _codeIntegrity = NewLazy<Dictionary<string, string>>(CollectCodeIntegrity);
        }

        /// <summary>
        /// Uses the same thread-safety mode as the initial fields, so a replaced snapshot still
        /// collects once under concurrent first reads.
        /// </summary>
        private static Lazy<T> NewLazy<T>(Func<T> collect) => new(collect, LazyThreadSafetyMode.ExecutionAndPublication);
    }
}
