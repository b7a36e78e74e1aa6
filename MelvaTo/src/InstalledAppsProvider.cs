/*
 * Builds a list of launchable apps from .lnk shortcuts found under the all-users and current-user
 * Start Menu folders, resolving each shortcut's target through the late-bound WScript.Shell COM
 * object. Only targets that are existing .exe files are kept, and names containing "uninstall" or
 * "setup" are skipped. Duplicates by executable name are dropped, case-insensitively. Icons come
 * from RunningAppsProvider.TryExtractIconAsync, and the result is sorted by shortcut name. If the
 * COM object can't be created, an empty list is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelvaTo;

public static class InstalledAppsProvider
{
    public static async Task<List<RunningAppInfo>> GetInstalledAppsAsync()
    {
        var shortcutPaths = new List<string>();
        // Distinct stops both shortcuts folders from being scanned twice when they resolve to the
        // same path.
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) }.Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            // If enumeration fails under one root, that root's remaining shortcuts are lost, but
            // the other root is still scanned.
            try
            {
                shortcutPaths.AddRange(Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories));
            }
            catch { }
        }

        // shell stays null when the ProgID isn't registered or creation throws, and the resolve
        // loop is then skipped entirely.
        object? shell = null;
        try
        {
            var shellType = System.Type.GetTypeFromProgID("WScript.Shell");
            if (shellType != null)
            {
                shell = System.Activator.CreateInstance(shellType);
            }
        }
        catch
        {
            shell = null;
        }

        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var results = new List<RunningAppInfo>();
        if (shell != null)
        {
            foreach (var shortcutPath in shortcutPaths)
            {
                var target = TryResolveShortcutTarget(shell, shortcutPath);
                if (string.IsNullOrWhiteSpace(target) || !target.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) continue;
                var processName = Path.GetFileNameWithoutExtension(target);
                // seen.Add returns false for a repeat, so the first shortcut found for an
                // executable wins. For example, two shortcuts to editor.exe yield one entry.
                if (string.IsNullOrEmpty(processName) || processName.Contains("uninstall", System.StringComparison.OrdinalIgnoreCase) || processName.Contains("setup", System.StringComparison.OrdinalIgnoreCase) || !seen.Add(processName)) continue;
                // The display name comes from the shortcut file, so "My Editor.lnk" shows as "My
                // Editor" while processName stays "editor".
                var displayName = Path.GetFileNameWithoutExtension(shortcutPath);
                var (icon, pngBytes) = await RunningAppsProvider.TryExtractIconAsync(target);
                results.Add(new RunningAppInfo(processName, displayName, icon, pngBytes));
            }
        }
        return results.OrderBy(a => a.DisplayName, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns null on any COM or reflection failure, or when TargetPath is not a string.
    /// </summary>
    private static string? TryResolveShortcutTarget(object shell, string lnkPath)
    {
        try
        {
            var shortcut = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            return shortcut?.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, new object[] { }) as string;
        }
        catch { return null; }
    }
}
