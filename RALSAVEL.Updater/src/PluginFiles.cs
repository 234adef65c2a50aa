using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace RALSAVEL.Updater
{
    internal static class PluginFiles
    {
        /// <summary>Scans for required-mode RALSAVEL plugin DLLs; the plugin id is parsed from
        /// the filename (…RALSAVEL.&lt;Id&gt;.dll); the version from the assembly.</summary>
        public static System.Collections.Generic.List<InstalledPlugin> Scan(string folder)
        {
            var list = new System.Collections.Generic.List<InstalledPlugin>();
            if (!Directory.Exists(folder)) return list;
            foreach (var path in Directory.GetFiles(folder, Config.AssemblyPrefix + "*.dll"))
            {
                var name = Path.GetFileNameWithoutExtension(path);                 // rentelin.easyjob.Customizing.RALSAVEL.Receipt
                var id = name.Substring(Config.AssemblyPrefix.Length);             // Receipt
                // "Center" matches the prefix but is skipped, so it is never reported as installed
                // or offered for update.
                if (id == "Center") continue;                                      // the management tier isn't an update target
                var version = ReadVersion(path);
                // Files whose assembly version can't be read are left out of the list, so they are
                // never reported and never offered updates.
                if (version != null) list.Add(new InstalledPlugin { Id = id, Version = version, Path = path, Kind = "plugin" });
            }
            return list;
        }

        public static string ServiceDir(string pluginId) { return Path.Combine(Config.ServiceRoot(), pluginId); }
        public static string ServiceExe(string pluginId) { return Path.Combine(ServiceDir(pluginId), "RALSAVEL." + pluginId + ".Service.exe"); }

        /// <summary>Installed service-kind plugins: RALSAVEL\&lt;PluginId&gt;\RALSAVEL.&lt;PluginId&gt;.Service.exe.</summary>
        public static System.Collections.Generic.List<InstalledPlugin> ScanServices()
        {
            var list = new System.Collections.Generic.List<InstalledPlugin>();
            var root = Config.ServiceRoot();
            if (!Directory.Exists(root)) return list;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var id = Path.GetFileName(dir);
                // These names are skipped because Backup and the updater's own folder live under
                // the same root as service plugins.
                if (id == "Backup" || id == "Updater") continue;   // our own folders, not plugins
                var exe = Path.Combine(dir, "RALSAVEL." + id + ".Service.exe");
                // A folder counts as a service plugin only if it holds the exe named after the
                // folder.
                if (!File.Exists(exe)) continue;
                var version = ReadVersion(exe);
                if (version != null) list.Add(new InstalledPlugin { Id = id, Version = version, Path = exe, Kind = "service" });
            }
            return list;
        }

        public static string ReadVersion(string path)
        {
            try { return AssemblyName.GetAssemblyName(path).Version.ToString(); }
            catch (Exception e) { Log.Write("Couldn't read the version of " + path + ": " + e.Message); return null; }
        }

        /// <summary>Backs up the current DLL, then replaces it in the plugin folder via a
        /// temp file + swap.</summary>
        public static void Install(string folder, string pluginId, string newVersion, byte[] dll)
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Config.AssemblyPrefix + pluginId + ".dll");

            if (File.Exists(target))
            {
                var oldVersion = ReadVersion(target) ?? "unknown";
                // Backups are keyed by plugin and old version. Reinstalling over the same version
                // overwrites the earlier backup of it. An unreadable version goes under "unknown".
                var dir = Path.Combine(Config.BackupRoot(), pluginId, oldVersion);
                Directory.CreateDirectory(dir);
                File.Copy(target, Path.Combine(dir, Path.GetFileName(target)), true);
                Log.Write("Backed up " + pluginId + " " + oldVersion + " to " + dir);
            }

            var tempFile = target + ".new";
            File.WriteAllBytes(tempFile, dll);
            // File.Replace needs an existing target, so a first install uses Move instead. A
            // ".new" file left from an earlier failed run is overwritten by WriteAllBytes.
            if (File.Exists(target)) File.Replace(tempFile, target, null);
            else File.Move(tempFile, target);
            Log.Write("Installed " + pluginId + " " + newVersion + " into " + folder);
        }

        /// <summary>Extracts a non-DLL extras bundle into the Customizing folder. Every
        /// existing file that would be overwritten is copied into the Backup dir first. Returns
        /// the number of files written.</summary>
        public static int InstallExtras(string folder, byte[] zipBytes)
        {
            int count = 0;
            Directory.CreateDirectory(folder);
            var rootFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);

            // Build the backup dir lazily - only when something actually gets overwritten.
            string backupDir = null;
            using (var ms = new MemoryStream(zipBytes, false))
            using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.FullName) || entry.FullName.EndsWith("/")) continue; // dir

                    // Path-traversal guard: a malformed bundle can't write outside Customizing.
                    var rel = SafeRelative(entry.FullName);
                    if (rel == null) { Log.Write("Skipped unsafe extra-file path: " + entry.FullName); continue; }
                    var dest = Path.GetFullPath(Path.Combine(rootFull, rel));
                    // SafeRelative already rejects "..", so this is a second check on the fully
                    // resolved path. The root is compared with a separator appended, so a sibling
                    // folder such as "Customizing2" does not match "Customizing".
                    if (dest != rootFull && !dest.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    { Log.Write("Skipped extra file escaping Customizing: " + entry.FullName); continue; }

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    if (File.Exists(dest))
                    {
                        if (backupDir == null)
                        {
                            // One timestamped folder per bundle, to the second. It is created only
                            // when the first existing file is about to be overwritten.
                            backupDir = Path.Combine(Config.BackupRoot(), "extras", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                            Directory.CreateDirectory(backupDir);
                        }
                        // Mirror the install-relative path into the backup (underscore-joined so
                        // deep paths don't need nested dirs) so it is still findable.
                        var bak = Path.Combine(backupDir, rel.Replace(Path.DirectorySeparatorChar, '_'));
                        // A failed backup stops the install, so the file is never overwritten
                        // without its copy.
                        try { File.Copy(dest, bak, true); }
                        catch (Exception e) { Log.Write("Couldn't back up " + dest + ": " + e.Message); throw; }
                    }

                    // The entry is written to a ".new" file next to the target and then swapped
                    // in, so the target is never left half-written by the copy itself.
                    var temp = dest + ".new";
                    using (var src = entry.Open())
                    using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write))
                        src.CopyTo(dst);
                    if (File.Exists(dest)) File.Replace(temp, dest, null); else File.Move(temp, dest);
                    Log.Write("Installed extra file " + rel);
                    count++;
                }
            }
            return count;
        }

        /// <summary>Deletes files the delivered release retires, but never this plugin's main
        /// DLL (that's the file being newly installed). Each deleted file is backed up first, so
        /// a mistake is recoverable. Returns how many were removed.</summary>
        public static int RemoveRetired(string folder, string pluginId, string version,
                                        System.Collections.Generic.List<string> paths)
        {
            if (paths == null || paths.Count == 0 || !Directory.Exists(folder)) return 0;
            var dllName = Config.AssemblyPrefix + pluginId + ".dll";
            var rootFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var backupDir = Path.Combine(Config.BackupRoot(), pluginId, version ?? "unknown", "retired");
            int count = 0;
            foreach (var p in paths)
            {
                var rel = SafeRelative(p);                       // re-validate server input
                if (rel == null) { Log.Write("Skipped unsafe retired-file path: " + p); continue; }
                // The comparison is against the bare file name, so only an entry at the folder
                // root matches the plugin's own DLL.
                if (string.Equals(rel, dllName, StringComparison.OrdinalIgnoreCase))
                    { Log.Write("Refused to delete " + pluginId + "'s own DLL (" + rel + ")."); continue; }
                var dest = Path.GetFullPath(Path.Combine(rootFull, rel));
                // Here the folder itself is not an accepted target, unlike in InstallExtras,
                // because only files below it may be deleted.
                if (!dest.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    { Log.Write("Skipped retired file escaping Customizing: " + p); continue; }
                if (!File.Exists(dest)) continue;
                try     // backup first - the deleted file is recoverable from here
                {
                    Directory.CreateDirectory(backupDir);
                    // Nested paths are flattened with '_'. For example "webui\js\a.js" is stored
                    // as "webui_js_a.js", so two paths that flatten the same way share one backup
                    // name.
                    File.Copy(dest, Path.Combine(backupDir, rel.Replace(Path.DirectorySeparatorChar, '_')), true);
                }
                catch (Exception e) { Log.Write("Couldn't back up " + dest + " (" + e.Message + ") - leaving it in place."); continue; }
                try { File.Delete(dest); Log.Write("Retired " + rel + " (backed up in " + backupDir + ")."); count++; }
                catch (Exception e) { Log.Write("Couldn't delete the retired file " + dest + ": " + e.Message); }
            }
            return count;
        }

        /// <summary>Normalises a server-side or zip entry path to a safe relative path
        /// (forward slashes in, platform separator out); null if it's absolute, a drive path,
        /// or contains empty / "." / ".." segments.</summary>
        private static string SafeRelative(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var p = path.Replace('\\', '/').Trim();
            while (p.Contains("//")) p = p.Replace("//", "/");
            p = p.TrimStart('/');
            // A second character of ':' marks a drive path such as "C:/x". Leading slashes were
            // already stripped, so "/etc" becomes "etc" and stays relative.
            if (p.Length == 0 || (p.Length >= 2 && p[1] == ':')) return null;   // empty / absolute / drive
            foreach (var seg in p.Split('/'))
                if (seg.Length == 0 || seg == "." || seg == "..") return null;   // no traversal, no empties
            return p.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>Uninstalls a plugin on this machine: removes its DLL from Customizing and,
        /// if it has a service folder, stops the service registered there, runs the service
        /// exe's own 'uninstall' and removes the folder. Every file is backed up first.</summary>
        public static string Uninstall(string folder, string pluginId)
        {
            var actions = new System.Collections.Generic.List<string>();
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            // 1) the plugin DLL in Customizing
            var dll = Path.Combine(folder, Config.AssemblyPrefix + pluginId + ".dll");
            if (File.Exists(dll))
            {
                var ver = ReadVersion(dll) ?? "unknown";
                var backupDir = Path.Combine(Config.BackupRoot(), pluginId, "uninstalled-" + stamp);
                Directory.CreateDirectory(backupDir);
                File.Copy(dll, Path.Combine(backupDir, Path.GetFileName(dll)), true);
                // The delete follows the copy, so the DLL is removed only after its backup exists.
                // A failed copy throws before the delete.
                File.Delete(dll);
                Log.Write("Removed the " + pluginId + " DLL " + ver + " (backed up to " + backupDir + ").");
                actions.Add("DLL " + ver + " removed");
            }
            else actions.Add("no DLL in Customizing");

            // 2) the plugin's service: uninstalled via its own service exe, only when a service
            //    is registered from inside RALSAVEL\<PluginId>.
            var serviceDir = ServiceDir(pluginId);
            var serviceExe = ServiceExe(pluginId);
            if (Directory.Exists(serviceDir))
            {
                try
                {
                    // The service is stopped and uninstalled only when one is registered from this
                    // folder. The folder is backed up and deleted either way.
                    var owned = FindServiceInDir(serviceDir);                 // must be registered to THIS dir
                    if (owned != null)
                    {
                        StopService(owned);
                        if (File.Exists(serviceExe))
                        {
                            try { RunExe(serviceExe, "uninstall"); }           // plugin's own cleanup
                            catch (Exception e) { Log.Write("The " + pluginId + " service's own uninstall failed: " + e.Message); }
                        }
                    }

                    var backupDir = Path.Combine(Config.BackupRoot(), pluginId + "-service", "uninstalled-" + stamp);
                    Directory.CreateDirectory(backupDir);
                    // Only top-level files are copied. Subfolders are deleted by the recursive
                    // Delete without being backed up.
                    foreach (var f in Directory.GetFiles(serviceDir)) File.Copy(f, Path.Combine(backupDir, Path.GetFileName(f)), true);
                    Directory.Delete(serviceDir, true);
                    Log.Write("Removed the " + pluginId + " service (backed up to " + backupDir + ").");
                    actions.Add("service removed");
                }
                catch (Exception e) { Log.Write("Removing the " + pluginId + " service failed: " + e.Message); actions.Add("service removal failed (" + e.Message + ")"); }
            }
            // Service failures are reported in the returned text rather than thrown. DLL-step
            // failures still throw.
            return "Uninstalled " + pluginId + ": " + string.Join(", ", actions.ToArray()) + ". Any webui/WebApi extra files are left in place.";
        }

        /// <summary>Install/update a service-kind plugin on THIS machine: runs its exe 'install'
        /// (first install) or stop -> back up its exe -> overwrite -> start (update, rolled back
        /// on failure). Service config lives next to the exe and survives updates.</summary>
        public static void InstallService(string pluginId, string newVersion, byte[] exeBytes)
        {
            var dir = ServiceDir(pluginId);
            var exe = ServiceExe(pluginId);
            Directory.CreateDirectory(dir);            // plugin may create it before us; idempotent

            // Whether this is a first install or an update depends on whether any registered
            // service's image path contains this folder, not on whether the exe exists.
            var service = FindServiceInDir(dir);       // a service is already registered from here
            if (service == null)
            {
                File.WriteAllBytes(exe, exeBytes);
                Log.Write("Installing the " + pluginId + " service (" + newVersion + ") ...");
                RunExe(exe, "install");
                service = FindServiceInDir(dir);
                // A successful 'install' run is confirmed only by a new registry entry. The
                // process exit code is not checked, and RunExe waits at most 60 s.
                if (service == null) throw new Exception("The " + pluginId + " service did not register after install.");
                Log.Write("Installed the " + pluginId + " service " + newVersion + " (service '" + service + "').");
                return;
            }

            var oldVersion = File.Exists(exe) ? (ReadVersion(exe) ?? "unknown") : "unknown";
            var backupDir = Path.Combine(Config.BackupRoot(), pluginId + "-service", oldVersion);
            Directory.CreateDirectory(backupDir);
            // Keep the byte copy in memory so a failed swap can restore it.
            var backupBytes = File.Exists(exe) ? File.ReadAllBytes(exe) : null;
            if (backupBytes != null) File.WriteAllBytes(Path.Combine(backupDir, Path.GetFileName(exe)), backupBytes);
            Log.Write("Backed up " + pluginId + " service " + oldVersion + " to " + backupDir);

            StopService(service);
            // The new exe is written only after the stop, because a running service keeps its exe
            // locked.
            try { File.WriteAllBytes(exe, exeBytes); }         // swap while stopped
            catch (Exception e)
            {
                Log.Write("Writing the new " + pluginId + " service failed (" + e.Message + "); restoring and restarting.");
                // If the write fails partway, the old bytes are put back before restarting. With
                // no old exe there is nothing to restore and the service is only restarted.
                if (backupBytes != null) File.WriteAllBytes(exe, backupBytes);
                StartService(service);
                throw;
            }
            StartService(service);
            // A start that doesn't reach Running within 30 s triggers a stop, a restore of the old
            // bytes and a restart. The method then still throws, so the caller sees the update as
            // failed.
            if (!WaitRunning(service, TimeSpan.FromSeconds(30)))
            {
                Log.Write("The " + pluginId + " service " + newVersion + " didn't start; rolling back to " + oldVersion + ".");
                StopService(service);
                if (backupBytes != null) File.WriteAllBytes(exe, backupBytes);
                StartService(service);
                throw new Exception("The " + pluginId + " service didn't start on " + newVersion + "; rolled back to " + oldVersion + ".");
            }
            Log.Write("Updated the " + pluginId + " service to " + newVersion + ".");
        }

        // --- easyjob WebApi service (stop -> start) ---
        public static string RestartWebApi()
        {
            var name = FindWebApiService();
            if (name == null) throw new Exception("The easyjob WebApi service (rentelin.easyjob.WebApi.Service.*) isn't installed on this machine.");
            Log.Write("Restarting the WebApi service '" + name + "' ...");
            StopService(name);
            StartService(name);
            // The WebApi gets 60 s to come back up, twice the wait used for add-on services.
            if (!WaitRunning(name, TimeSpan.FromSeconds(60)))
                throw new Exception("The WebApi service '" + name + "' didn't come back up within 60 s. Check the easyjob 6 event log.");
            Log.Write("WebApi service '" + name + "' restarted.");
            return "The easyjob WebApi (" + name + ") was restarted.";
        }

        /// <summary>The WebApi service's internal name: prefer one starting with
        /// "rentelin.easyjob.WebApi.Service"; else any service whose display name mentions
        /// "WebApi". Null if not found.</summary>
        private static string FindWebApiService()
        {
            ServiceController[] all = null;
            try
            {
                all = ServiceController.GetServices();
                foreach (var sc in all)
                    if ((sc.ServiceName ?? "").StartsWith("rentelin.easyjob.WebApi.Service", StringComparison.OrdinalIgnoreCase)) return sc.ServiceName;
                foreach (var sc in all)
                    if ((sc.DisplayName ?? "").IndexOf("WebApi", StringComparison.OrdinalIgnoreCase) >= 0) return sc.ServiceName;
            }
            catch (Exception e) { Log.Write("Couldn't scan services for WebApi: " + e.Message); }
            finally { if (all != null) foreach (var sc in all) sc.Dispose(); }
            return null;
        }

        private static string FindServiceInDir(string dir)
        {
            try
            {
                using (var services = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services"))
                {
                    if (services == null) return null;       // no services key (unusual) - nothing to find
                    foreach (var name in services.GetSubKeyNames())
                    using (var key = services.OpenSubKey(name))
                    {
                        var image = key == null ? null : key.GetValue("ImagePath") as string;
                        // This is a case-insensitive substring match on ImagePath, which may be
                        // quoted and include arguments. The folder is matched with a separator
                        // appended, so a sibling folder such as "Plan2" does not match "Plan".
                        // The first matching subkey name is returned.
                        if (!string.IsNullOrEmpty(image) && image.IndexOf(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0) return name;
                    }
                }
            }
            catch (Exception e) { Log.Write("Couldn't scan services: " + e.Message); }
            return null;
        }

        private static void StopService(string name)
        {
            using (var sc = new ServiceController(name))
            {
                if (sc.Status == ServiceControllerStatus.Stopped) return;
                sc.Stop();
                // A stop that times out is ignored, and the caller goes on. A locked exe then
                // makes the following write throw.
                try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                catch { /* proceed anyway; the file replace may then fail cleanly */ }
            }
        }

        private static void StartService(string name)
        {
            using (var sc = new ServiceController(name))
            {
                if (sc.Status == ServiceControllerStatus.Running) return;
                // Start failures are only logged. Callers find out through WaitRunning.
                try { sc.Start(); } catch (Exception e) { Log.Write("Start " + name + " failed: " + e.Message); }
            }
        }

        private static bool WaitRunning(string name, TimeSpan timeout)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // WaitForStatus throws on timeout. That, like any other error, reads as not
                    // running.
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    sc.Refresh();
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch { return false; }
        }

        private static void RunExe(string exe, string args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            // Waits at most 60 s and then carries on whether or not the process has exited. The
            // exit code is ignored.
            using (var p = System.Diagnostics.Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
        }
    }
}
