/*
 * Runs six weighted scan stages over host inventory gathered elsewhere: kernel drivers, services,
 * registry autoruns, Startup items and scheduled tasks, executables in temporary staging folders,
 * and boot code-integrity flags. Each stage reads a HostFacts collection, checks it against
 * Knowledge tables and path, signature and name tests, and returns its own list of Detection
 * records with evidence attached through Ev calls. Stages that can find something report Clean
 * when they find nothing, so a quiet result still shows the check ran; Tick reports progress
 * inside the longer loops and Note records context. The driver stage is the most involved: each
 * known-vulnerable driver is passed through AssessDriverProvenance, which combines
 * ClassifyDriverPath and MatchingInstalledProduct, and the resulting kind sets severity,
 * confidence and the explanation text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Bralaria.Agents
{
    /// <summary>SCAN-2 — Component &amp; Integrity Analysis. Kernel drivers, services, autoruns, boot integrity.</summary>
    internal sealed class PersistenceAgent : ScannerAgent
    {
        /// <summary>
        /// Identity strings for this agent; Focus lists the same four areas the stages below cover.
        /// </summary>
        internal override string Name => "SCAN-2";
        internal override string Title => "Scan #2";
        internal override string Focus => "drivers, services, autoruns, boot integrity";

        /// <summary>
        /// Each Stage pairs a progress label with a Weight and the method that produces its
        /// detections. The weights here sum to 12, with the driver inventory and the temp sweep
        /// carrying 3 each.
        /// </summary>
        protected override List<Stage> BuildStages() => new()
        {
            new Stage { Label = "inventorying kernel drivers", Weight = 3, Run = StageDrivers },
            new Stage { Label = "inspecting services", Weight = 2, Run = StageServices },
            new Stage { Label = "reading registry autoruns", Weight = 1, Run = StageAutoruns },
            new Stage { Label = "checking startup and scheduled tasks", Weight = 2, Run = StageStartup },
            new Stage { Label = "sweeping temporary staging areas", Weight = 3, Run = StageTempFiles },
            new Stage { Label = "verifying boot / code integrity", Weight = 1, Run = StageCodeIntegrity },
        };

        // ---------------------------------------------------------------------
        // Stage: kernel driver review
        // ---------------------------------------------------------------------

        private static string DriverPath(Dictionary<string, string> row)
        {
            // A null PathName becomes "" before the NT prefix is stripped, so
            // "\??\C:\Drivers\x.sys" becomes "C:\Drivers\x.sys" and a missing value yields "".
            var raw = (row.GetValueOrDefault("PathName") ?? "").Replace("\\??\\", ""); // NT device path form
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Expands forms such as "%SystemRoot%\..." into absolute paths; if expansion throws,
            // the stripped raw string is returned unchanged.
            try { return Environment.ExpandEnvironmentVariables(raw); } catch { return raw; }
        }

        /// <summary>
        /// Result of AssessDriverProvenance; StageDrivers maps each kind to a severity, a
        /// confidence and the detection's title.
        /// </summary>
        internal enum DriverProvenanceKind
        {
            /// <summary>Validly signed, normally ships with product X, and X is installed here.
            /// This is the ordinary, uninteresting case.</summary>
            VendorInstalled,
            /// <summary>Validly signed and normally ships with product X, but X is not present.
            /// That is not an installed vendor utility: it is a driver of that class carried in
            /// place by something else.</summary>
            VendorClaimUnbacked,
            /// <summary>Loaded from a user-writable directory. The directory is what determines
            /// this: a valid signature on a relocated copy says the file has not changed since it
            /// was signed, which licenses exactly nothing.</summary>
            DroppedInUserPath,
            /// <summary>On the mapper-vehicle list: practically useful for arbitrary kernel
            /// read/write, signed in every known case including malicious ones, so signature
            /// status is deliberately not consulted at all.</summary>
            MapperVehicle,
            /// <summary>Nothing explains it and nothing exculpates it.</summary>
            Unaccounted,
        }

        /// <summary>
        /// PathClass is the ClassifyDriverPath label, MatchedProduct is non-empty only for
        /// VendorInstalled, and Explanation is appended verbatim to the detection description.
        /// </summary>
        private readonly record struct DriverProvenance(
            DriverProvenanceKind Kind, string PathClass, string MatchedProduct, string Explanation);

        /// <summary>
        /// Decide what a known-vulnerable driver's presence means, and say why.
        /// Ordering is load-bearing: the user-writable and mapper-vehicle checks run BEFORE any
        /// look at the vendor association.
        /// </summary>
        private static DriverProvenance AssessDriverProvenance(
            string baseName, string path, string shipsWith, SignatureInfo sig)
        {
            // cls is one of "unknown", "system_drivers", "windows", "user_writable" or
            // "protected", and it is carried into every result below, not only the user-writable
            // one.
            var cls = ClassifyDriverPath(path);

            // 1. Location first. A copy dropped under a user-writable directory is anomalous no
            //    matter what the signature or the association field says, because no installer
            //    places a kernel driver there — and because a signature proves only that the file
            //    matches what its signer signed, which is a statement about integrity, not
            //    provenance.
            if (cls == "user_writable")
                return new(DriverProvenanceKind.DroppedInUserPath, cls, "",
                    "This copy is loaded from a user-writable location (" + path + "), which is not where "
                    + "any installer places a kernel driver. Dropping a signed vulnerable driver into a "
                    + "writable directory and registering a service on it is the standard way unsigned "
                    + "kernel code gets loaded. A valid signature does not reduce this: the technique "
                    + "depends on the driver being genuinely signed."
                    + (shipsWith.Length > 0
                        ? " It normally ships with " + shipsWith + ", but that product installs it to a "
                          + "protected system location, not here."
                        : ""));

            // 2. Mapper vehicles are signed in EVERY known case. Treating the presence of a
            //    signature as exculpatory here would be testing for the very technique we are
            //    trying to detect.
            if (Knowledge.KernelMapperVehicles.Contains(baseName))
                return new(DriverProvenanceKind.MapperVehicle, cls, "",
                    "This driver is one of the small set whose practical use is arbitrary kernel "
                    + "read/write, and it is the standard vehicle for loading unsigned kernel code. It "
                    + "is deliberately not downgraded by vendor association: it is signed by its original "
                    + "vendor in every case, including every malicious one, so the signature carries no "
                    + "exculpatory information here. Establish what installed it and whether a matching "
                    + "vendor utility is genuinely in use.");

            // 3. Only now is a vendor association relevant, and only if the association is backed
            //    by something checkable: a valid signature AND the software actually being present.
            //    "Signed by X" says a certificate says X, and X itself says nothing about it.
            if (shipsWith.Length > 0 && sig.IsValid)
            {
                // Reached only with a non-empty shipsWith and a valid signature; the product
                // lookup is what separates VendorInstalled from VendorClaimUnbacked.
                var product = MatchingInstalledProduct(baseName);
                if (product.Length > 0)
                    return new(DriverProvenanceKind.VendorInstalled, cls, product,
                               "This copy carries a valid signature, ships with " + shipsWith + ", and that "
                               + $"software is actually installed on this machine (\"{product}\"). Its "
                               + "presence is therefore explained by software the user chose to install, and "
                               + "it matters only if something else points at kernel abuse.");

                // A valid signature with no matching installed product still ends as
                // VendorClaimUnbacked, so the signature alone never earns the low-severity
                // outcome.
                return new(DriverProvenanceKind.VendorClaimUnbacked, cls, "",
                    "This copy is validly signed and normally ships with " + shipsWith + " — but no such "
                    + "product appears in this machine's installed-software list. A vendor driver present "
                    + "without the vendor's software is not an installed utility; it is a driver someone "
                    + "placed here, and the signature it carries is the reason it was chosen. Confirm "
                    + "which product installed it before dismissing it.");
            }

            // A vendor association with an invalid or unknown signature also ends as
            // VendorClaimUnbacked, with the signature status quoted in the text.
            if (shipsWith.Length > 0)
                return new(DriverProvenanceKind.VendorClaimUnbacked, cls, "",
                    "It normally ships with " + shipsWith + ", but this copy does not carry a valid "
                    + $"signature ({sig.Status}), which is not what an installed vendor utility looks like.");

            // Reached when the driver is outside user-writable paths, is not a mapper vehicle and
            // has no shipsWith entry; signature status plays no part in this outcome.
            return new(DriverProvenanceKind.Unaccounted, cls, "",
                       "No mainstream product installs this driver, so its presence is not explained by "
                       + "ordinary software.");
        }

        /// <summary>First installed product whose name corresponds to this driver, else "".</summary>
        private static string MatchingInstalledProduct(string baseName)
        {
            // Any exception from the lookup table or from enumerating installed products is
            // swallowed, and the result is "" as if nothing matched.
            try
            {
                // Drivers with no entry in DriverVendorProducts can never be matched, so they
                // cannot reach VendorInstalled through this path.
                if (!Knowledge.DriverVendorProducts.TryGetValue(baseName, out var needles)) return "";
                // Products are the outer loop, so the first installed product, in enumeration
                // order, that contains any needle wins. For example, the needle "Sensor" matches
                // the product "My Sensor Suite 3" because the comparison ignores case.
                foreach (var product in HostFacts.InstalledProducts)
                    foreach (var needle in needles)
                        if (product.Contains(needle, StringComparison.OrdinalIgnoreCase)) return product;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Where a driver image is loaded from, in terms that matter for the verdict. Deliberately
        /// coarse: the point is to separate "this is where an installer would have put it" from
        /// "this is a user-writable directory", not to enumerate every legitimate location.
        /// Distinguishing drivers\\umdf from drivers, or Microsoft from OEM, would be false precision.
        /// </summary>
        private static string ClassifyDriverPath(string path)
        {
            // Empty or whitespace paths, including drivers whose PathName was missing, are classed
            // "unknown", which none of the provenance checks treat as user-writable.
            if (string.IsNullOrWhiteSpace(path)) return "unknown";
            try
            {
                // An empty normalization result is also treated as "unknown" rather than being
                // tested against the prefixes below.
                var full = HostFacts.NormalizePath(path);
                if (full.Length == 0) return "unknown";
                // The System32\drivers test must come before the plain Windows-directory test,
                // because every drivers path also starts with WinDir and would otherwise be
                // labelled "windows".
                var sysDrivers = Path.Combine(HostFacts.WinDir, "System32", "drivers");
                if (full.StartsWith(sysDrivers, StringComparison.OrdinalIgnoreCase)) return "system_drivers";
                // The Windows-directory prefix is checked before the user-writable test, so a path
                // such as C:\Windows\Temp\x.sys is classed "windows" even if it is writable.
                if (full.StartsWith(HostFacts.WinDir, StringComparison.OrdinalIgnoreCase)) return "windows";
                // Anything outside the Windows directory that is not user-writable is labelled
                // "protected"; any exception during the checks yields "unknown".
                if (HostFacts.IsUserWritablePath(full)) return "user_writable";
                return "protected";
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Each driver takes exactly one of three branches: known-vulnerable, anti-cheat component,
        /// or running driver with a bad signature. A driver on the vulnerable list is therefore
        /// never recorded as anti-cheat, even if it appears in both tables.
        /// </summary>
        private IEnumerable<Detection> StageDrivers()
        {
            var found = new List<Detection>();
            var drivers = HostFacts.Drivers;
            // An empty inventory returns at once with only a Note, so no Clean is reported and the
            // absence of findings is not presented as a passed check.
            if (drivers.Count == 0)
            {
                Note("Driver inventory unavailable (WMI returned nothing)");
                return found;
            }

            // Counts only vulnerable-driver matches; anti-cheat and bad-signature findings do not
            // suppress the blocklist Clean at the end.
            var hits = 0;
            for (var i = 0; i < drivers.Count; i++)
            {
                // Reports progress every 25 drivers as a fraction of the total; for example,
                // driver 50 of 200 reports 0.25.
                if (i % 25 == 0) Tick(i / (double)drivers.Count, "");
                var d = drivers[i];
                var path = DriverPath(d);
                // Uses the image file name when a path is known, otherwise the service Name; both
                // are lower-cased so the Knowledge lookups always receive one casing.
                var baseName = string.IsNullOrEmpty(path)
                    ? (d.GetValueOrDefault("Name") ?? "").ToLowerInvariant()
                    : Path.GetFileName(path).ToLowerInvariant();
                var state = d.GetValueOrDefault("State") ?? "";

                // why is the abuse note for this driver; it appears in both the description and
                // the evidence.
                if (Knowledge.VulnerableDrivers.TryGetValue(baseName, out var why))
                {
                    hits++;
                    // Without a path no file can be checked, so a default SignatureInfo is used;
                    // the signature then comes from that default, not from a file.
                    var sig = string.IsNullOrEmpty(path) ? new SignatureInfo() : HostFacts.Signature(path);
                    // A driver missing from DriverShipsWith gets "", which the provenance checks
                    // treat as having no vendor association.
                    var shipsWith = Knowledge.DriverShipsWith.GetValueOrDefault(baseName) ?? "";
                    var assessment = AssessDriverProvenance(baseName, path, shipsWith, sig);

                    // Only VendorInstalled is treated as inert. DroppedInUserPath is Critical
                    // whether or not the driver runs; every other kind is Critical when Running
                    // and High otherwise. For example, a stopped MapperVehicle is High.
                    var inert = assessment.Kind == DriverProvenanceKind.VendorInstalled;
                    var severity = inert ? Severity.Low
                                 : assessment.Kind == DriverProvenanceKind.DroppedInUserPath ? Severity.Critical
                                 : state == "Running" ? Severity.Critical : Severity.High;

                    // Confidence in the FINDING, not certainty about the actor: these drivers are
                    // signed, so they load under Driver Signature Enforcement.
                    var confidence = assessment.Kind switch
                    {
                        DriverProvenanceKind.VendorInstalled     => 0.3,
                        DriverProvenanceKind.DroppedInUserPath   => 0.9,
                        DriverProvenanceKind.MapperVehicle       => 0.88,
                        DriverProvenanceKind.VendorClaimUnbacked => 0.8,
                        _                                        => 0.85,
                    };

                    // Key depends only on the base name, so two inventory rows for the same driver
                    // file produce detections with the same key.
                    found.Add(new Detection
                    {
                        Name = inert
                            ? "Known-vulnerable kernel driver present (accounted for by installed vendor software)"
                            : "Known-vulnerable kernel driver present and unaccounted for",
                        Severity = severity,
                        Confidence = confidence,
                        Category = "vulnerable_driver",
                        Subject = baseName,
                        Key = "vulnerable_driver:" + baseName,
                        Mitre = "T1068",
                        Description = $"{baseName} is installed ({state}). {why} Drivers in this "
                                    + "class are signed, so they load under Driver Signature Enforcement, "
                                    + "and they expose kernel read/write to user mode. This is the "
                                    + "standard 'bring your own vulnerable driver' path to kernel-level "
                                    + "cheating — and also how some legitimate vendor utilities read "
                                    + "hardware sensors. " + assessment.Explanation,
                    }.Ev("driver", baseName).Ev("path", path).Ev("state", state)
                     .Ev("start_mode", d.GetValueOrDefault("StartMode"))
                     .Ev("display_name", d.GetValueOrDefault("DisplayName"))
                     .Ev("abuse_note", why)
                     .Ev("signature_status", sig.Status).Ev("signer", sig.Signer)
                     .Ev("ships_with", shipsWith)
                     .Ev("provenance", assessment.Kind.ToString())
                     .Ev("vendor_product_installed", assessment.MatchedProduct.Length > 0
                                                       ? assessment.MatchedProduct : "none found")
                     .Ev("path_class", assessment.PathClass));
                }
                else if (Knowledge.AntiCheatComponents.TryGetValue(baseName, out var acWhat))
                {
                    // Recorded at Info severity as context, with no Mitre tag or Key, and it does
                    // not count toward hits.
                    found.Add(new Detection
                    {
                        Name = "Anti-cheat kernel component present",
                        Severity = Severity.Info,
                        Confidence = 0.95,
                        Category = "anticheat_present",
                        Subject = baseName,
                        Description = $"{baseName} — {acWhat} ({state}). Recorded because it explains "
                                    + "kernel drivers, hooks and handle activity that other checks "
                                    + "would otherwise flag.",
                    }.Ev("driver", baseName).Ev("path", path).Ev("state", state));
                }
                else if (state == "Running" && !string.IsNullOrEmpty(path))
                {
                    // Signatures are checked here only for running drivers with a known path;
                    // stopped drivers not on either list are never examined.
                    var sig = HostFacts.Signature(path);
                    // Flags only signatures the SignatureInfo reports as bad, not every signature
                    // that fails IsValid.
                    if (sig.IsBad)
                    {
                        found.Add(new Detection
                        {
                            Name = "Running kernel driver with invalid signature",
                            Severity = Severity.High,
                            Confidence = 0.6,
                            Category = "unsigned_driver",
                            Subject = baseName,
                            Mitre = "T1014",
                            Description = $"Driver {baseName} is running from {path} with Authenticode status "
                                        + $"'{sig.Status}'. A loaded driver that does not verify normally means "
                                        + "the file was replaced after install, or that signature enforcement was bypassed.",
                        }.Ev("driver", baseName).Ev("path", path).Ev("signature_status", sig.Status)
                         .Ev("state", state));
                    }
                }
            }

            // Clean is reported when no blocklisted driver was seen, even if other driver findings
            // were added in this pass.
            if (hits == 0) Clean("Vulnerable driver blocklist", $"{drivers.Count} drivers checked");
            return found;
        }

        // ---------------------------------------------------------------------
        // Stage: services
        // ---------------------------------------------------------------------

        private IEnumerable<Detection> StageServices()
        {
            var found = new List<Detection>();
            var svcs = HostFacts.Services;

            foreach (var s in svcs)
            {
                // FirstToken takes the executable from a command line that may include arguments;
                // a service with no PathName is tested as "".
                var exe = HostFacts.FirstToken(s.GetValueOrDefault("PathName") ?? "");
                // Only services whose binary sits in a user-writable path are considered; every
                // other service is skipped without a signature check.
                if (!HostFacts.IsUserWritablePath(exe)) continue;
                var sig = HostFacts.Signature(exe);
                // A valid signature lowers severity from High to Medium but does not suppress the
                // finding; confidence is a fixed 0.6 either way.
                found.Add(new Detection
                {
                    Name = "Service executing from a user-writable location",
                    Severity = sig.IsValid ? Severity.Medium : Severity.High,
                    Confidence = 0.6,
                    Category = "service_persistence",
                    Subject = s.GetValueOrDefault("Name") ?? exe,
                    Mitre = "T1543.003",
                    Description = $"Service '{s.GetValueOrDefault("Name")}' "
                                + $"({s.GetValueOrDefault("State")}, {s.GetValueOrDefault("StartMode")}) "
                                + $"runs {exe}. Services normally live under Program Files or System32; "
                                + "one running from a user-writable directory can be replaced without "
                                + "elevation. Signature: " + sig.Status + ".",
                }.Ev("service", s.GetValueOrDefault("Name")).Ev("path", exe)
                 .Ev("state", s.GetValueOrDefault("State")).Ev("start_mode", s.GetValueOrDefault("StartMode"))
                 .Ev("account", s.GetValueOrDefault("StartName")).Ev("signature_status", sig.Status));
            }

            // Clean reports the total number of services inspected, not just the user-writable
            // ones.
            if (found.Count == 0) Clean("Service binary locations", $"{svcs.Count} services checked");
            return found;
        }

        // ---------------------------------------------------------------------
        // Stage: registry autoruns
        // ---------------------------------------------------------------------

        private IEnumerable<Detection> StageAutoruns()
        {
            var found = new List<Detection>();
            var runs = HostFacts.Autoruns;
            foreach (var row in runs)
            {
                // The signature and writability checks use the resolved first token, while the
                // name-hint search below scans the whole registry value, arguments included.
                var target = HostFacts.FirstToken(row.Value);
                // The first hint found anywhere in the value, ignoring case, is the one reported;
                // "" means no hint matched.
                var matchedPattern = Knowledge.CheatNameHints.FirstOrDefault(h =>
                    row.Value.Contains(h, StringComparison.OrdinalIgnoreCase)) ?? "";
                var writable = HostFacts.IsUserWritablePath(target);
                // Entries with neither a hint match nor a user-writable target are dropped before
                // any signature is read.
                if (matchedPattern.Length == 0 && !writable) continue;

                var sig = HostFacts.Signature(target);
                var trusted = Knowledge.TrustedSignerNote(sig.Signer);
                // A valid signature from a signer that TrustedSignerNote recognises removes
                // writable-path entries, but never entries with a name match; the name hint
                // overrides trust.
                if (sig.IsValid && trusted.Length > 0 && matchedPattern.Length == 0) continue;

                Severity severity;
                double confidence;
                // Name match gives High/0.7; otherwise a valid but unrecognised signature gives
                // Low/0.3, and an invalid one gives Medium/0.5. For example, a writable, validly
                // signed target from an unknown signer yields Low/0.3.
                if (matchedPattern.Length > 0)
                {
                    severity = Severity.High;
                    confidence = 0.7;
                }
                else if (sig.IsValid)
                {
                    severity = Severity.Low;
                    confidence = 0.3;
                }
                else
                {
                    severity = Severity.Medium;
                    confidence = 0.5;
                }

                // The description adds one sentence for each reason that applies, so an entry can
                // carry the name-match sentence, the writable sentence, or both.
                found.Add(new Detection
                {
                    Name = "Autorun entry pointing at user-writable or suspiciously named binary",
                    Severity = severity,
                    Confidence = confidence,
                    Category = "autorun",
                    Subject = string.IsNullOrEmpty(row.Name) ? target : row.Name,
                    Mitre = "T1547.001",
                    Description = $"Registry value '{row.Name}' under {row.Key} launches {row.Value}."
                                + (matchedPattern.Length > 0 ? " The file name matches a pattern used by publicly distributed cheat loaders." : "")
                                + (writable ? " It resides in a directory writable without elevation." : ""),
                }.Ev("key", row.Key).Ev("name", row.Name).Ev("value", row.Value)
                 .Ev("resolved_path", target)
                 .Ev("signature_status", sig.Status).Ev("signer", sig.Signer)
                 .Ev("name_pattern_match", matchedPattern));
            }

            if (found.Count == 0) Clean("Registry Run keys", $"{runs.Count} autorun values reviewed");
            return found;
        }

        // ---------------------------------------------------------------------
        // Stage: startup folders & scheduled tasks
        // ---------------------------------------------------------------------

        private IEnumerable<Detection> StageStartup()
        {
            var found = new List<Detection>();

            // Every Startup-folder item is signature-checked regardless of its location; validly
            // signed items are skipped and the rest become low-severity findings.
            foreach (var file in HostFacts.StartupFiles)
            {
                var sig = HostFacts.Signature(file);
                if (sig.IsValid) continue;
                found.Add(new Detection
                {
                    Name = "Unsigned item in Startup folder",
                    Severity = Severity.Low,
                    Confidence = 0.35,
                    Category = "startup_item",
                    Subject = Path.GetFileName(file),
                    Mitre = "T1547.001",
                    Description = $"{Path.GetFileName(file)} auto-starts from the Startup folder "
                                + $"({file}) with signature status '{sig.Status}'. Shortcuts and small "
                                + "utilities frequently live here legitimately.",
                }.Ev("path", file).Ev("signature_status", sig.Status));
            }

            // Scheduled tasks are checked separately from Startup files and add to the same found
            // list, so the single Clean below covers both sources.
            var tasks = HostFacts.ScheduledTasks;
            for (var ti = 0; ti < tasks.Count; ti++)
            {
                // Reports progress every 50 tasks; Math.Max keeps the divisor at least 1.
                if (ti % 50 == 0) Tick(ti / (double)Math.Max(tasks.Count, 1), "");
                var t = tasks[ti];
                var exec = t.Execute;
                // A failed expansion leaves Execute as it was, and the quote trimming still runs
                // on it.
                try { exec = Environment.ExpandEnvironmentVariables(exec); } catch { }
                exec = exec.Trim('"');
                if (!HostFacts.IsUserWritablePath(exec)) continue;
                var sig = HostFacts.Signature(exec);
                var trusted = Knowledge.TrustedSignerNote(sig.Signer);
                // As with autoruns, a valid signature from a recognised signer clears a
                // writable-path task entirely.
                if (sig.IsValid && trusted.Length > 0) continue;

                // The remaining tasks are Low/0.3 when validly signed and Medium/0.45 otherwise.
                // Arguments are cut to 100 characters in the description and 200 in the evidence.
                found.Add(new Detection
                {
                    Name = "Scheduled task running a binary from a user-writable path",
                    Severity = sig.IsValid ? Severity.Low : Severity.Medium,
                    Confidence = sig.IsValid ? 0.3 : 0.45,
                    Category = "scheduled_task",
                    Subject = t.Name,
                    Mitre = "T1053.005",
                    Description = $"Task '{t.Path}{t.Name}' executes {exec} {ProcessAgent.Truncate(t.Arguments, 100)}. Scheduled tasks are a "
                                + "standard persistence mechanism; updaters for user-installed apps also live here.",
                }.Ev("task", t.Name).Ev("task_path", t.Path).Ev("execute", exec)
                 .Ev("arguments", ProcessAgent.Truncate(t.Arguments, 200))
                 .Ev("signature_status", sig.Status).Ev("signer", sig.Signer));
            }

            // The Clean label covers both Startup items and tasks, so it is reported only when
            // neither source produced a finding.
            if (found.Count == 0) Clean("Startup folder and scheduled tasks",
                "no user-writable auto-start binaries");
            return found;
        }

        // ---------------------------------------------------------------------
        // Stage: temp / staging directory sweep
        // ---------------------------------------------------------------------

        private IEnumerable<Detection> StageTempFiles()
        {
            var found = new List<Detection>();
            var files = HostFacts.TempExecutables;
            for (var ti = 0; ti < files.Count; ti++)
            {
                if (ti % 100 == 0) Tick(ti / (double)Math.Max(files.Count, 1), "");
                // The files come from HostFacts.TempExecutables; only their names are examined
                // here, and the name check runs before any signature check.
                var f = files[ti];
                // The name is lower-cased, and the hints are then matched against it with a plain
                // Contains; the first matching hint is the one reported.
                var name = Path.GetFileName(f).ToLowerInvariant();
                var hint = Knowledge.CheatNameHints.FirstOrDefault(h => name.Contains(h)) ?? "";
                if (hint.Length == 0) continue;
                // The signature status is recorded only as evidence; severity and confidence stay
                // at Medium/0.4 whatever it is.
                var sig = HostFacts.Signature(f);
                found.Add(new Detection
                {
                    Name = "Executable with cheat-associated file name in staging area",
                    Severity = Severity.Medium, Confidence = 0.4,
                    Category = "suspicious_filename",
                    Subject = name,
                    Description = $"{f} contains the substring '{hint}', which appears in the names of publicly "
                                + "distributed cheat loaders. File naming is weak evidence on its own — it proves what someone called a file, not what the file does.",
                }.Ev("path", f).Ev("matched_pattern", hint).Ev("signature_status", sig.Status));
            }
            // This Note is always emitted, with the count of reviewed files, whether or not
            // anything matched.
            Note($"{files.Count} recently-written executables in staging areas reviewed");
            // Clean follows only when no file name matched a hint.
            if (found.Count == 0) Clean("Temporary/staging executable sweep", $"{files.Count} files reviewed");
            return found;
        }

        // ---------------------------------------------------------------------
        // Stage: code-integrity boot flags
        // ---------------------------------------------------------------------

        private IEnumerable<Detection> StageCodeIntegrity()
        {
            var found = new List<Detection>();
            var f = HostFacts.CodeIntegrity;
            // A flag counts as on only when it is present and equals yes, on or true, ignoring
            // case; a missing flag or any other value counts as off.
            bool On(string flag) => f.TryGetValue(flag, out var v) &&
                (v.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                 v.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                 v.Equals("true", StringComparison.OrdinalIgnoreCase));

            // The "available" entry marks a readable boot configuration. Without it the stage
            // returns with only a Note, which also skips the Secure Boot registry check below.
            if (!f.ContainsKey("available"))
            {
                Note("Boot configuration unreadable (bcdedit requires elevation)");
                return found;
            }

            // Test signing and disabled integrity checks share the same severity, confidence and
            // technique tag; only the flag name and label differ.
            foreach (var (flag, label) in new[] { ("testsigning", "Test signing"), ("nointegritychecks", "Integrity checks disabled") })
            {
                if (!On(flag)) continue;
                found.Add(new Detection
                {
                    Name = label + " enabled in boot configuration",
                    Severity = Severity.High, Confidence = 0.9,
                    Category = "code_integrity",
                    Subject = flag,
                    Mitre = "T1553.006",
                    Description = $"Boot flag '{flag}' is enabled. This disables Driver Signature "
                                + "Enforcement, permitting unsigned kernel drivers to load. Driver "
                                + "developers set this deliberately; so do kernel cheat loaders that "
                                + "cannot obtain a code-signing certificate.",
                }.Ev("flag", flag).Ev("value", f.GetValueOrDefault(flag)));
            }
            // Kernel debugging is reported at Medium rather than High, at the same 0.9 confidence.
            if (On("debug"))
            {
                found.Add(new Detection
                {
                    Name = "Kernel debugging enabled",
                    Severity = Severity.Medium, Confidence = 0.9,
                    Category = "code_integrity", Subject = "kernel_debug",
                    Mitre = "T1622",
                    Description = "The system is booted with kernel debugging enabled. A kernel debugger "
                                + "can read and write all of physical memory, which defeats every "
                                + "in-guest protection. Normal for driver development machines.",
                }.Ev("debug", f.GetValueOrDefault("debug")));
            }

            // Any exception while opening or reading the registry key is swallowed, leaving the
            // Secure Boot state unreported.
            try
            {
                // The key handle is disposed by the using declaration when the method returns.
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                // Proceeds only when the value exists and is read as an int; a missing key, a
                // missing value or a different type produces neither a detection nor a Clean.
                if (k?.GetValue("UEFISecureBootEnabled") is int sb)
                {
                    if (sb == 0)
                        // Secure Boot off is also the state of most dual-boot systems, machines
                        // without UEFI, and machines whose owner installed something requiring it
                        // off, so on its own it is reported at low severity.
                        found.Add(new Detection
                        {
                            Name = "Secure Boot disabled",
                            Severity = Severity.Low, Confidence = 0.9,
                            Category = "platform_integrity", Subject = "secure_boot",
                            Mitre = "T1542",
                            Description = "UEFI Secure Boot is disabled. It is one of the barriers a kernel cheat has to clear to load an unsigned or self-signed driver, so its absence widens what is possible on this machine. It is also the normal state on dual-boot systems, on hardware predating UEFI, and wherever the user installed anything requiring it off — so on its own it says nothing about whether cheating occurred.",
                        }.Ev("secure_boot", "disabled"));
                    else
                        // Reporting the behaving case is what lets a report say "and this WAS
                        // checked" rather than leaving an omission to be read as a finding.
                        Clean("Secure Boot", "enabled");
                }
            }
            catch { }

            // The Secure Boot detection counts toward found, so a machine with Secure Boot off
            // never gets the overall integrity Clean, even when every boot flag is off.
            if (found.Count == 0) Clean("Boot / code integrity flags", "signature enforcement intact");
            return found;
        }
    }
}
