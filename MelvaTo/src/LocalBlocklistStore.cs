/*
 * Defines the blocklist model: site entries, process-name rows for the list UI, and their JSON
 * store in blocklists.json. Both row types expose IsLast so the last item in a list can hide its
 * separator line. Load accepts the current BlockedSites array or a legacy flat BlockedHostnames
 * string array. Each legacy host becomes an entry whose Name and only domain are that host. Any
 * failure during load yields an empty BlocklistData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelvaTo;

public sealed class BlockedSiteEntry : System.ComponentModel.INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public List<string> Domains { get; set; } = new();

    private bool _isLast;
    /// <summary>
    /// JsonIgnore keeps this list-position state out of blocklists.json.
    /// </summary>
    [JsonIgnore] public bool IsLast
    {
        get => _isLast;
        // Raises both notifications because SeparatorVisibility is derived from IsLast. The early
        // return suppresses events when the value doesn't change.
        set { if (_isLast == value) return; _isLast = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLast))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeparatorVisibility))); }
    }
    [JsonIgnore] public Visibility SeparatorVisibility => IsLast ? Visibility.Collapsed : Visibility.Visible;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// For example, ["a.com","b.com","c.com"] gives "a.com +2 more", and an empty list gives "".
    /// </summary>
    public string DomainsSummary => Domains.Count == 0 ? "" : Domains.Count == 1 ? Domains[0] : $"{Domains[0]} +{Domains.Count - 1} more";

    /// <summary>
    /// Keyed by entry Name, matched case-insensitively, for names whose icon domain differs from
    /// their first listed domain.
    /// </summary>
    private static readonly Dictionary<string, string> IconDomainOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["WhatsApp Web"] = "whatsapp.com",
    };

    [JsonIgnore] public BitmapImage IconSource
    {
        get
        {
            // When no primary domain, use favicon for app/site name so each blocked app shows its own icon
            string faviconDomain = IconDomainOverrides.TryGetValue(Name, out var overrideDomain) ? overrideDomain : (Domains.Count > 0 ? Domains[0] : Name);
            // A new BitmapImage is created on every read. The domain is escaped so a Name used as
            // a fallback can contain spaces or symbols.
            return new BitmapImage(new Uri("https://www.google.com/s2/favicons?sz=64&domain=" + Uri.EscapeDataString(faviconDomain)));
        }
    }
}

public sealed class BlockedProcessRow : INotifyPropertyChanged
{
    public string Name { get; }
    private bool _isLast;
    /// <summary>
    /// Same separator logic as BlockedSiteEntry.IsLast.
    /// </summary>
    public bool IsLast
    {
        get => _isLast;
        set { if (_isLast == value) return; _isLast = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLast))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeparatorVisibility))); }
    }
    public Visibility SeparatorVisibility => IsLast ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>Read when the row is created, after BlockListPage has loaded the cache.</summary>
    public Microsoft.UI.Xaml.Media.ImageSource? Icon => ProcessIconCache.TryGet(Name);
    public event PropertyChangedEventHandler? PropertyChanged;
    public BlockedProcessRow(string name) => Name = name;
}

public sealed class BlocklistData
{
    public List<BlockedSiteEntry> BlockedSites { get; set; } = new();
    public List<string> BlockedProcessNames { get; set; } = new();
}

public static class LocalBlocklistStore
{
    private static string PathOnDisk =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MelvaTo", "blocklists.json");

    public static BlocklistData Load()
    {
        try
        {
            var p = PathOnDisk;
            if (!File.Exists(p)) return new BlocklistData();
            var json = File.ReadAllText(p);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var data = new BlocklistData();
            // BlockedSites takes priority, and BlockedHostnames is read only when BlockedSites is
            // absent or not an array.
            if (root.TryGetProperty("BlockedSites", out var sitesEl) && sitesEl.ValueKind == JsonValueKind.Array)
                data.BlockedSites = JsonSerializer.Deserialize<List<BlockedSiteEntry>>(sitesEl.GetRawText()) ?? new List<BlockedSiteEntry>();
            else if (root.TryGetProperty("BlockedHostnames", out var hostsEl) && hostsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var h in hostsEl.EnumerateArray())
                {
                    // GetString throws on a non-string, non-null element, which sends the whole
                    // load to the empty fallback.
                    var s = h.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        data.BlockedSites.Add(new BlockedSiteEntry { Name = s!, Domains = new List<string> { s! } });
                }
            }
            // Process names are read independently of which site format was found.
            if (root.TryGetProperty("BlockedProcessNames", out var procsEl) && procsEl.ValueKind == JsonValueKind.Array)
                data.BlockedProcessNames = JsonSerializer.Deserialize<List<string>>(procsEl.GetRawText()) ?? new List<string>();
            return data;
        }
        catch { }
        return new BlocklistData();
    }

    /// <summary>
    /// Always writes the BlockedSites format, so a legacy file is converted on its first save.
    /// DomainsSummary is also written, being a public getter without JsonIgnore, but it is not read
    /// back.
    /// </summary>
    public static void Save(BlocklistData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
        File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(data));
    }
}
