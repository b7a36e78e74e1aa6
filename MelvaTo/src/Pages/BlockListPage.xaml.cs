using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using MelvaTo.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Windows.UI;

namespace MelvaTo.Pages;

// Hostname and process blocklist editors.
public sealed partial class BlockListPage : Page
{
    /// <summary>
    /// Set in OnNavigatedTo from the navigation parameter; every handler assumes at least one
    /// navigation has happened.
    /// </summary>
    private MainWindow _owner = null!;
    private readonly ObservableCollection<BlockedProcessRow> _processRows = new();
    private List<RunningAppInfo> _allInstalledApps = new();
    private bool _chooseAppsConfirmed;

    // Sites people commonly want to block, with the domain set pre-filled.
    private static readonly (string Name, string[] Domains)[] QuickAddPresets =
    [
        ("YouTube", ["youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "youtube-nocookie.com"]),
        ("Instagram", ["instagram.com", "cdninstagram.com", "fbcdn.net"]),
        ("Netflix", ["netflix.com", "nflxvideo.net", "nflximg.net"]),
        ("TikTok", ["tiktok.com", "tiktokcdn.com", "tiktokv.com", "ibyteimg.com"]),
        ("Twitter / X", ["twitter.com", "x.com", "twimg.com"]),
        ("Facebook", ["facebook.com", "fb.com", "fbcdn.net"]),
        ("Reddit", ["reddit.com", "redd.it", "redditmedia.com", "redditstatic.com"]),
        ("Twitch", ["twitch.tv", "ttvnw.net", "jtvnw.net"]),
        ("Snapchat", ["snapchat.com"]),
        ("Discord", ["discord.com", "discordapp.com", "discordapp.net"]),
        ("Pinterest", ["pinterest.com", "pinimg.com"]),
        ("LinkedIn", ["linkedin.com", "licdn.com"]),
    ];

    public BlockListPage()
    {
        InitializeComponent();
        // Keep one instance alive instead of re-instantiating the page per navigation.
        NavigationCacheMode = NavigationCacheMode.Required;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The navigation must pass the MainWindow; any other parameter makes this cast throw.
        _owner = (MainWindow)e.Parameter;

        // Bound to the owner's own collection, so adds and removes made here show up without
        // rebinding.
        SitesList.ItemsSource = _owner.BlockedSites;
        RefreshSiteSeparators();

        // Hydrate the icon cache before the list materializes, so every row binds
        // to its cached icon on first creation instead of flashing a placeholder.
        await ProcessIconCache.ResolveAsync(_owner.BlockedProcessNames);

        ProcessesList.ItemsSource = _processRows;
        RefreshProcessRows();

        var sync = _owner.SessionSync;
        if (sync != null)
        {
            // The page instance is cached, so this runs on every visit; the matching removal in
            // OnNavigatedFrom keeps each handler attached at most once.
            sync.SessionBecameActive += OnSessionBecameActive;
            sync.SessionBecameInactive += OnSessionBecameInactive;
        }
        // Evaluated on every visit because lock changes raised while the page was away were not
        // observed.
        UpdateBlocklistLockState();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        var sync = _owner.SessionSync;
        if (sync != null)
        {
            // The sync loop outlives the page: unsubscribe so its delegate chain
            // doesn't keep the page reachable per visit.
            sync.SessionBecameActive -= OnSessionBecameActive;
            sync.SessionBecameInactive -= OnSessionBecameInactive;
        }
    }

    /// <summary>
    /// UpdateBlocklistLockState touches controls, so it is queued on the page's dispatcher instead
    /// of running in the event's caller.
    /// </summary>
    private void OnSessionBecameActive(ActiveSession active)
        => DispatcherQueue.TryEnqueue(UpdateBlocklistLockState);

    private void OnSessionBecameInactive()
        => DispatcherQueue.TryEnqueue(UpdateBlocklistLockState);

    private void UpdateBlocklistLockState()
    {
        // Reads the owner's state rather than the event, so both session events can share this
        // method.
        var locked = _owner.IsSessionActive;

        HostnameLockBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        QuickAddButton.IsEnabled = !locked;
        AddSiteButton.IsEnabled = !locked;
        SitesList.IsEnabled = !locked;

        ProcessLockBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        ProcessesList.IsEnabled = !locked;
        ChooseAppsButton.IsEnabled = !locked;
        BrowseForAppButton.IsEnabled = !locked;
    }

    // ── Hostnames ──────────────────────────────────────────────────────

    private void RemoveSiteRow_Click(object sender, RoutedEventArgs e)
    {
        if (_owner.IsSessionActive) return; // defense in depth: container is disabled, too

        if (sender is FrameworkElement fe && fe.DataContext is BlockedSiteEntry site)
        {
            _owner.BlockedSites.Remove(site);
            _owner.SaveBlocklists();
            RefreshSiteSeparators();
        }
    }

    /// <summary>
    /// IsLast drives each row's SeparatorVisibility, so this must run after every add or remove. An
    /// empty list leaves nothing to update.
    /// </summary>
    private void RefreshSiteSeparators()
    {
        var sites = _owner.BlockedSites;
        for (var i = 0; i < sites.Count; i++)
            sites[i].IsLast = i == sites.Count - 1;
    }

    private void RemoveProcessRow_Click(object sender, RoutedEventArgs e)
    {
        if (_owner.IsSessionActive) return; // defense in depth: container is disabled, too

        if (sender is FrameworkElement fe && fe.DataContext is BlockedProcessRow row)
        {
            _owner.BlockedProcessNames.Remove(row.Name);
            _owner.SaveBlocklists();
            RefreshProcessRows();
        }
    }

    // Rows (each carrying its own separator flag) are rebuilt on add/remove; the
    // icon bitmaps already live in ProcessIconCache, so a rebuild reuses them free.
    private void RefreshProcessRows()
    {
        // Clearing and re-adding makes the ItemsControl recreate every row, which is how each
        // separator flag gets reset.
        _processRows.Clear();
        var names = _owner.BlockedProcessNames;
        for (var i = 0; i < names.Count; i++)
            _processRows.Add(new BlockedProcessRow(names[i]) { IsLast = i == names.Count - 1 });
    }

    private async void AddSite_Click(object sender, RoutedEventArgs e)
    {
        if (_owner.IsSessionActive) return; // defense in depth: the button is already disabled

        // Reset fields and hide any leftover error each time the dialog opens.
        AddSiteNameBox.Text = "";
        AddSiteDomainsBox.Text = "";
        AddSiteStatusText.Text = "";
        AddSiteStatusText.Visibility = Visibility.Collapsed;

        // Dialog 2 of the add flow: ContentDialogs can't be nested, so this opens
        // only from its own button.
        AddSiteDialog.XamlRoot = XamlRoot;
        await AddSiteDialog.ShowAsync();
    }

    private void AddSiteCancelButton_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        AddSiteDialog.Hide();
    }

    private void AddSiteSaveButton_Click(object sender, RoutedEventArgs e)
    {
        var newName = AddSiteNameBox.Text.Trim();
        // Splits on commas, trims each entry and drops empties: " a.com, ,b.com " gives ["a.com",
        // "b.com"].
        var domains = AddSiteDomainsBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(d => d.Length > 0)
            .ToList();

        if (newName.Length == 0 || domains.Count == 0)
        {
            AddSiteStatusText.Text = LocalizedStrings.Get("BlockList_EnterNameAndDomain");
            AddSiteStatusText.Visibility = Visibility.Visible;
            return;
        }

        // Duplicates are judged by name only, case-insensitively, so "News" rejects "news".
        // Entries may share domains: the Instagram and Facebook presets both list fbcdn.net.
        if (_owner.BlockedSites.Any(s => string.Equals(s.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            AddSiteStatusText.Text = LocalizedStrings.Get("BlockList_SiteAlreadyBlocked");
            AddSiteStatusText.Visibility = Visibility.Visible;
            return;
        }

        _owner.BlockedSites.Add(new BlockedSiteEntry { Name = newName, Domains = domains });
        _owner.SaveBlocklists();
        RefreshSiteSeparators();
        // Hidden only on success; the failure paths return with the dialog still open and the
        // message shown.
        AddSiteDialog.Hide();
    }

    private async void QuickAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_owner.IsSessionActive) return; // defense in depth: the button is already disabled

        BuildQuickAddList();
        // Dialog 1 of the add flow (nested ContentDialogs are forbidden by WinUI). It
        // stays open after an add so several sites can be added without reopening it
        // for each one — see QuickAddDoneButton_Click.
        QuickAddDialog.XamlRoot = XamlRoot;
        await QuickAddDialog.ShowAsync();
    }

    private void QuickAddDoneButton_Click(object sender, RoutedEventArgs e)
    {
        QuickAddDialog.Hide();
    }

    // Rebuilds the quick-add sheet's rows. Presets already on the blocklist render as
    // an "Added" button so re-opening the sheet shows what's blocked.
    private void BuildQuickAddList()
    {
        // Rebuilt on every opening so each row's Added state matches the current blocklist.
        QuickAddList.Children.Clear();

        var pillStyle = (Style)Application.Current.Resources["PillButtonStyle"];
        // One brush is shared by every separator. Alpha 0x14 is 20/255, about 8% white, the same
        // colour as the separators in the XAML lists.
        var separatorBrush = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));

        for (int i = 0; i < QuickAddPresets.Length; i++)
        {
            var (name, domains) = QuickAddPresets[i];
            var alreadyAdded = _owner.BlockedSites.Any(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            var row = new Grid { Padding = new Thickness(0, 10, 0, 10), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A throwaway entry used only for its IconSource; it is never added to the blocklist.
            var icon = new Image
            {
                Source = new BlockedSiteEntry { Name = name, Domains = [.. domains] }.IconSource,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);

            var label = new TextBlock
            {
                Text = name,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            var addButton = new Button
            {
                Content = LocalizedStrings.Get(alreadyAdded ? "BlockList_Added" : "BlockList_Add"),
                Style = pillStyle,
                MinWidth = 72,
                IsEnabled = !alreadyAdded,
            };
            Grid.SetColumn(addButton, 2);
            // name, domains and addButton are declared inside the loop, so each handler captures
            // its own row's values.
            addButton.Click += (_, _) =>
            {
                // Re-check at click time in case the site was added since the sheet was built.
                if (_owner.BlockedSites.Any(s =>
                    string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return;

                _owner.BlockedSites.Add(new BlockedSiteEntry
                {
                    Name = name,
                    Domains = [.. domains],
                });
                _owner.SaveBlocklists();
                RefreshSiteSeparators();
                // Stay in the sheet so a few sites can be added in one visit: flip this
                // row to its "Added" state instead of hiding the dialog.
                addButton.Content = LocalizedStrings.Get("BlockList_Added");
                addButton.IsEnabled = false;
            };
            row.Children.Add(addButton);

            QuickAddList.Children.Add(row);

            // Separators go only between rows, so twelve presets give eleven.
            if (i < QuickAddPresets.Length - 1)
            {
                QuickAddList.Children.Add(new Border
                {
                    Height = 1,
                    Background = separatorBrush,
                });
            }
        }
    }

    // ── Processes ──────────────────────────────────────────────────────

    private async void ChooseApps_Click(object sender, RoutedEventArgs e)
    {
        if (_owner.IsSessionActive) return; // defense in depth: the button is already disabled

        try
        {
            // Start showing the list with an empty search box each time the picker opens.
            AppSearchBox.Text = "";

            _allInstalledApps = await InstalledAppsProvider.GetInstalledAppsAsync();
            RunningAppsList.ItemsSource = _allInstalledApps;
            // Reset before every showing. Only ChooseAppsAddButton_Click sets it, so a confirm
            // from an earlier opening can't commit this one.
            _chooseAppsConfirmed = false;

            // Button 1 of the hybrid picker: show the installed apps, tick what should be blocked.
            ChooseAppsDialog.XamlRoot = XamlRoot;
            await ChooseAppsDialog.ShowAsync();

            // Only act when the user explicitly tapped the Add button. Escape or
            // Cancel leave without a commit.
            if (!_chooseAppsConfirmed)
                return;

            var addedAny = false;
            // Iterates the full list, not the filtered view, so ticks made under any search text
            // all count; the filtered list holds the same objects, so IsSelected set there is seen
            // here.
            foreach (var app in _allInstalledApps)
            {
                // Tick = "block this app". Already-listed apps no-op.
                if (!app.IsSelected || _owner.BlockedProcessNames.Contains(app.ProcessName, StringComparer.OrdinalIgnoreCase))
                    continue;

                // The icon goes into the cache before the name is added, so the row built by
                // RefreshProcessRows finds it when it is created. An icon that can't be stored
                // still lets the app be added, so no ticked app is left in memory unsaved.
                try
                {
                    await ProcessIconCache.SetAsync(app.ProcessName, app.Icon, app.IconPngBytes);
                }
                catch
                {
                }
                _owner.BlockedProcessNames.Add(app.ProcessName);
                addedAny = true;
            }

            // Saved and rebuilt once after the loop rather than once per app.
            if (addedAny)
            {
                _owner.SaveBlocklists();
                RefreshProcessRows();
            }
        }
        catch
        {
            // Loading the apps failed — leave the blocklist as is.
        }
    }

    private void AppSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = AppSearchBox.Text.Trim();
        // An empty query restores the full list itself. Otherwise a new list holds the same app
        // objects.
        RunningAppsList.ItemsSource = query.Length == 0
            ? _allInstalledApps
            : _allInstalledApps.Where(a => a.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void ChooseAppsCancelButton_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        ChooseAppsDialog.Hide();
    }

    private void ChooseAppsAddButton_Click(object sender, RoutedEventArgs e)
    {
        _chooseAppsConfirmed = true;
        ChooseAppsDialog.Hide();
    }

    private async void BrowseForApp_Click(object sender, RoutedEventArgs e)
    {
        if (_owner.IsSessionActive) return; // defense in depth

        try
        {
            // Button 2 of the hybrid picker: a straight file-system pick.
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // A desktop WinUI app must tie the picker to a window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(_owner));
            picker.FileTypeFilter.Add(".exe");
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder;

            var file = await picker.PickSingleFileAsync();
            // Null when the user cancels the picker.
            if (file is null) return;

            // .exe minus extension == the process name Process.ProcessName / WMI see.
            var appName = Path.GetFileNameWithoutExtension(file.Path);
            // A file named just ".exe" yields an empty name and is ignored. Existing names are
            // matched case-insensitively.
            if (appName.Length == 0 || _owner.BlockedProcessNames.Contains(appName, StringComparer.OrdinalIgnoreCase))
                return;

            // Extract the real icon thumbnail + PNG bytes for the stable blocked-row rendering.
            var (thumb, pngBytes) = await RunningAppsProvider.TryExtractIconAsync(file.Path);
            // Cached before the name is added, for the same reason as in ChooseApps_Click.
            await ProcessIconCache.SetAsync(appName, thumb, pngBytes);

            _owner.BlockedProcessNames.Add(appName);
            _owner.SaveBlocklists();
            RefreshProcessRows();
        }
        catch
        {
            // The picker or file access failed — nothing to do.
        }
    }
}
