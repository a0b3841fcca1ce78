/*
 * The launcher's only window. On start it removes a previous self-update's leftovers, reads the
 * config, the game folder's settings and the server manifest, updates itself when the manifest has
 * a newer build, and shows the news, changelog, links, background, server status, account and
 * skin. Play syncs the modpack, installs the game and starts it, then records the playtime and
 * reports a crash; Repair does the same checks by checksum without starting the game.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CmlLib.Core.Auth;
using Launcher.Core;

namespace Launcher;

/// <summary>Плитка скриншота: файл, превью и id на сайте, если он опубликован.</summary>
public record Shot(FileInfo File, ImageSource? Thumb, string? Id)
{
    /// <summary>
    /// Id is set only when RefreshShots finds this file name among the published shots, so the
    /// suffix marks shots already on the site; PublishShot, OpenShot and RemoveShot branch on the
    /// same Id.
    /// </summary>
    public string Caption => Id is null ? File.Name : File.Name + " · на сайте";
}

public partial class MainWindow : Window
{
    /// <summary>
    /// One client is shared by manifest sync, screenshots, Microsoft login, skins, crash upload and
    /// self-update, and lives as long as the window.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly LauncherConfig _cfg;
    private readonly string _gameDir;
    private readonly Settings _settings;
    private readonly ModSync _sync;
    private readonly GameService _game;
    private readonly ScreenshotStore _shots;
    private readonly DiscordPresence? _discord;
    /// <summary>
    /// Local time the window opened; UpdatePresence uses it as the start time while the player is
    /// in the launcher.
    /// </summary>
    private readonly DateTime _opened = DateTime.Now;
    private Manifest? _manifest;
    private ServerStatus? _status;
    /// <summary>
    /// Token source of the Microsoft login in progress, so that a second click on Login cancels the
    /// wait of the first.
    /// </summary>
    private CancellationTokenSource? _login;
    /// <summary>
    /// Stays false while the constructor fills the controls, so NickChanged and RamChanged do not
    /// write those values back into the settings.
    /// </summary>
    private bool _ready;

    public MainWindow()
    {
        InitializeComponent();
        SelfUpdater.Cleanup();
        _cfg = LauncherConfig.Load();
        // У каждого сервера своя папка внутри общего корня лаунчера.
        _gameDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".launcher", _cfg.FolderName);
        // The folder must exist before Settings.Load and the services below use it.
        Directory.CreateDirectory(_gameDir);
        _settings = Settings.Load(_gameDir);
        // A missing or non-positive memory setting takes the config default.
        if (_settings.RamGb <= 0) _settings.RamGb = _cfg.DefaultRamGb;
        _sync = new ModSync(_http, _gameDir);
        _game = new GameService(_gameDir);
        _shots = new ScreenshotStore(_http, _cfg.ManifestUrl, _gameDir);
        // Without an app id, _discord stays null and UpdatePresence returns at once.
        if (_cfg.DiscordAppId != "") _discord = new DiscordPresence(_cfg.DiscordAppId);

        Title = TitleText.Text = _cfg.Name;
        SubtitleText.Text = _cfg.Subtitle;
        // AccentFrom and AccentTo must be strings ColorConverter can parse, such as "#FF8800";
        // angle 0 runs the gradient left to right.
        PlayButton.Background = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(_cfg.AccentFrom),
            (Color)ColorConverter.ConvertFromString(_cfg.AccentTo), 0);
        // Only the config links until ShowManifest adds the manifest's links after them.
        LinksList.ItemsSource = _cfg.Links;
        NickBox.Text = _settings.Nickname;
        RamSlider.Value = _settings.RamGb;
        HideBox.IsChecked = _settings.HideOnLaunch;
        DiscordBox.IsChecked = _settings.DiscordPresence;
        ShowAccount();
        ShowPlaytime();
        _ready = true;

        Loaded += async (_, _) => await Start();
        Closing += (_, _) => _settings.Save();
        Closed += (_, _) => _discord?.Dispose();
    }

    private string Nick => Account?.Name ?? _settings.Nickname;

    private MicrosoftAccount? Account => _settings.Mode == "microsoft" ? _settings.GetMicrosoft() : null;

    /// <summary>Скин текущего игрока; без ника фигура убирается.</summary>
    private Task LoadSkin() => Skin.Load(_http, Nick is { Length: > 0 } nick ? nick : null);

    private async Task Start()
    {
        RefreshShots(null, null);
        _ = UpdatePresence(null);
        _ = LoadSkin();
        try
        {
            // fresh is false when this list did not come from the server this time; the player is
            // then told that the previous file list is used.
            var (m, fresh) = await _sync.FetchManifest(_cfg.ManifestUrl, Nick);
            _manifest = m;
            StatusText.Text = fresh ? "" : "Сервер лаунчера недоступен — играем по прошлому списку файлов";
        }
        catch (Exception e)
        {
            StatusText.Text = "Не удалось получить список файлов: " + e.Message;
            // PlayButton is enabled only further down, so after this return Play stays off and the
            // server is not pinged.
            return;
        }

        if (SelfUpdater.IsUpdateAvailable(_manifest))
        {
            try
            {
                // On success the launcher shuts down without showing the manifest. On failure the
                // error stays in the status line and the current build goes on.
                await SelfUpdater.Apply(_http, _manifest, _cfg.ManifestUrl, Progress());
                Application.Current.Shutdown();
                return;
            }
            catch (Exception e)
            {
                StatusText.Text = e.Message;
            }
        }

        ShowManifest(_manifest);
        PlayButton.IsEnabled = true;
        await RefreshStatus();
    }

    private void ShowManifest(Manifest m)
    {
        NewsList.ItemsSource = m.News;
        LinksList.ItemsSource = _cfg.Links.Concat(m.Links ?? []).ToList();
        if (m.Background != null)
            Root.Background = new ImageBrush(new BitmapImage(new Uri(new Uri(_cfg.ManifestUrl), m.Background)))
                { Stretch = Stretch.UniformToFill, Opacity = 0.35 };

        // Последнее обновление показывается, пока игрок его не увидел.
        if (m.Changelog?.FirstOrDefault() is { } c && c.Date + c.Note is var seen && seen != _settings.SeenChangelog)
        {
            ChangelogText.Text = $"Обновление {c.Date}\n{c.Note}"
                + string.Concat(c.Added.Select(a => "\n+ " + a))
                + string.Concat(c.Updated.Select(a => "\n* " + a))
                + string.Concat(c.Removed.Select(a => "\n− " + a));
            ChangelogBox.Visibility = Visibility.Visible;
            _settings.SeenChangelog = seen;
            _settings.Save();
        }

        // Cleared first so a repeated call does not add the checkboxes twice.
        OptionalList.Children.Clear();
        foreach (var g in m.Optional ?? [])
        {
            var box = new CheckBox { Content = g.Name, ToolTip = g.Description, IsChecked = _settings.IsEnabled(g) };
            // Each click stores an explicit choice under the group id and saves it; Enabled later
            // reads it through IsEnabled during Sync.
            box.Click += (_, _) =>
            {
                _settings.Optional[g.Id] = box.IsChecked == true;
                _settings.Save();
            };
            OptionalList.Children.Add(box);
        }
        CustomModsButton.Visibility = m.AllowCustomMods ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RefreshStatus()
    {
        // With no host, no ping is made and the server text is left as it was.
        if (string.IsNullOrEmpty(_manifest?.Server?.Host))
            return;
        // A null result is shown as the server being off. _status is also read by UpdatePresence
        // for its player count.
        _status = await ServerPing.Ping(_manifest.Server.Host, _manifest.Server.Port);
        ServerText.Text = _status is { } s ? $"Сервер онлайн: {s.Online}/{s.Max} · {s.Version}" : "Сервер выключен";
        PlayersText.Text = _status is { Players.Count: > 0 } p ? string.Join(", ", p.Players) : "";
    }

    /// <summary>Статус в Discord: в лаунчере или в игре, если игрок это разрешил.</summary>
    private async Task UpdatePresence(DateTime? playing)
    {
        if (_discord is null) return;
        // Passes null when the player has turned presence off. The start time is the launch time
        // while playing, otherwise the window's opening time.
        await _discord.Set(!_settings.DiscordPresence ? null : new DiscordActivity(
            playing is null ? "В лаунчере" : "Играет на сервере",
            _status is { } s ? $"Онлайн {s.Online} из {s.Max}" : null,
            playing ?? _opened, _cfg.Name, _cfg.Links));
    }

    /// <summary>
    /// Progress created here reports on the UI thread, so the callback may touch controls. A
    /// negative Value switches the bar to indeterminate.
    /// </summary>
    private Progress<LaunchProgress> Progress() => new(p =>
    {
        StatusText.Text = p.Status;
        Bar.IsIndeterminate = p.Value < 0;
        if (p.Value >= 0) Bar.Value = p.Value;
    });

    private void ShowAccount()
    {
        var acc = Account;
        AccountText.Text = acc is null ? "Офлайн-режим: играйте под своим ником" : "Аккаунт Microsoft: " + acc.Name;
        NickBox.IsEnabled = acc is null;
        LogoutButton.Visibility = acc is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Whole hours, then the minutes left over: 5000 s gives 5000/3600 = 1 h and 5000/60 % 60 = 23
    /// min. LastPlayed uses the short "g" date-time format of the current culture.
    /// </summary>
    private void ShowPlaytime() => PlaytimeText.Text =
        $"В игре: {_settings.PlaytimeSeconds / 3600} ч {_settings.PlaytimeSeconds / 60 % 60} мин"
        + (_settings.LastPlayed is { } last ? $" · последний запуск {last:g}" : "");

    private void NickChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // The nickname is not saved here; Closing, Run and other Save calls persist it. The skin
        // reloads on each edit.
        _settings.Nickname = NickBox.Text.Trim();
        _ = LoadSkin();
    }

    private async void Login(object sender, RoutedEventArgs e)
    {
        // Cancelling makes the earlier WaitLogin throw OperationCanceledException, which the catch
        // below ignores.
        _login?.Cancel();
        _login = new CancellationTokenSource();
        var auth = new MicrosoftAuth(_http, _cfg.MicrosoftClientId);
        try
        {
            // Device-code flow: the code is shown and the page opened, then WaitLogin waits until
            // the player finishes there or the token is cancelled.
            var dc = await auth.StartLogin();
            CodeText.Text = $"Откройте {dc.VerificationUri} и введите код {dc.UserCode}";
            CodeText.Visibility = Visibility.Visible;
            Open(dc.VerificationUri);
            var acc = await auth.WaitLogin(dc, _login.Token);
            _settings.SetMicrosoft(acc);
            _settings.Mode = "microsoft";
            _settings.Save();
            ShowAccount();
            await Skin.Load(_http, acc.Name);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Вход через Microsoft");
        }
        finally
        {
            CodeText.Visibility = Visibility.Collapsed;
        }
    }

    private void Logout(object sender, RoutedEventArgs e)
    {
        // Clears the stored account and returns to offline mode; the skin reloads for the typed
        // nickname.
        _settings.SetMicrosoft(null);
        _settings.Mode = "offline";
        _settings.Save();
        ShowAccount();
        _ = LoadSkin();
    }

    /// <summary>Сессия для запуска: Microsoft с обновлённым токеном или офлайн по нику.</summary>
    private async Task<MSession> Session()
    {
        if (Account is { } acc)
        {
            // The token is refreshed before each launch and stored back; Run's Save right after
            // Session persists it.
            acc = await new MicrosoftAuth(_http, _cfg.MicrosoftClientId).EnsureFresh(acc);
            _settings.SetMicrosoft(acc);
            return new MSession(acc.Name, acc.AccessToken, acc.Uuid) { UserType = "msa" };
        }
        // Offline play needs a nickname. This exception's message reaches the status line through
        // Run's catch.
        if (_settings.Nickname == "")
            throw new AuthException("Введите ник или войдите через Microsoft");
        return GameService.OfflineSession(_settings.Nickname);
    }

    /// <summary>
    /// Predicate for Sync: an id that is not among the manifest's optional groups counts as off.
    /// </summary>
    private bool Enabled(string id) =>
        _manifest?.Optional?.FirstOrDefault(g => g.Id == id) is { } g && _settings.IsEnabled(g);

    private async void Play(object sender, RoutedEventArgs e) => await Run(false);

    private async void Repair(object sender, RoutedEventArgs e) => await Run(true);

    private async Task Run(bool repair)
    {
        // Play and Repair do nothing until Start has a manifest.
        if (_manifest is null) return;
        PlayButton.IsEnabled = false;
        var progress = Progress();
        try
        {
            // Вход проверяется до долгих загрузок; починке он не нужен.
            var session = repair ? null : await Session();
            _settings.Save();
            await _sync.Sync(_manifest, _cfg.ManifestUrl, Enabled, progress, repair);
            // The installed version id is needed for both the launch and the crash report.
            var version = await _game.Install(_manifest, progress, repair);
            if (repair)
            {
                StatusText.Text = "Игра проверена и исправлена";
                return;
            }

            // UTC keeps the measured playtime free of clock shifts; started is also given to
            // CrashReport.Find.
            var started = DateTime.UtcNow;
            // Settings hold gigabytes and the launch takes megabytes: 4 GB becomes 4096.
            var process = await _game.Launch(_manifest, version, session!, _settings.RamGb * 1024, _cfg.Name);
            StatusText.Text = "Игра запущена";
            Bar.IsIndeterminate = false;
            _ = UpdatePresence(DateTime.Now);
            if (_settings.HideOnLaunch) Hide();
            await process.WaitForExitAsync();
            // Shown again whether or not it was hidden.
            Show();
            // Fractions are dropped: a 90.7 s session adds 90.
            _settings.PlaytimeSeconds += (long)(DateTime.UtcNow - started).TotalSeconds;
            _settings.LastPlayed = DateTime.Now;
            _settings.Save();
            ShowPlaytime();
            StatusText.Text = "";
            _ = UpdatePresence(null);

            if (CrashReport.Find(_gameDir, started, process.ExitCode) is { } crash)
            {
                var text = $"{crash.Reason}\n\n{crash.Hint}"
                    + (crash.Suspect is null ? "" : $"\n\nПодозрительные моды: {crash.Suspect}")
                    + "\n\nОтправить отчёт админу?";
                if (MessageBox.Show(this, text, "Игра вылетела", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Uploads only on Yes; a failure here ends in the catch below as status text.
                    await CrashReport.Upload(_http, _cfg.ManifestUrl, crash, Nick, version, _settings.RamGb);
                    StatusText.Text = "Отчёт отправлен";
                }
            }
        }
        catch (Exception ex)
        {
            // The window may still be hidden when the failure comes after Hide.
            Show();
            StatusText.Text = ModSync.DiskFull(ex) ? "На диске закончилось место — освободите его и попробуйте снова" : ex.Message;
        }
        finally
        {
            Bar.IsIndeterminate = false;
            PlayButton.IsEnabled = true;
        }
    }

    private void RamChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label updates even while _ready is false. The cast drops the fraction, so 5.7 gives
        // 5, and that value is saved on every change.
        RamText.Text = $"Память для игры: {(int)RamSlider.Value} ГБ";
        if (!_ready) return;
        _settings.RamGb = (int)RamSlider.Value;
        _settings.Save();
    }

    private void SettingsChanged(object sender, RoutedEventArgs e)
    {
        _settings.HideOnLaunch = HideBox.IsChecked == true;
        _settings.DiscordPresence = DiscordBox.IsChecked == true;
        _settings.Save();
        // Re-sends the launcher presence, or clears it when the box was unchecked.
        _ = UpdatePresence(null);
    }

    private void OpenCustomMods(object sender, RoutedEventArgs e)
    {
        // Created first so the folder can be opened even before any custom mod exists.
        Directory.CreateDirectory(_sync.CustomModsDir);
        Open(_sync.CustomModsDir);
    }

    private void RefreshShots(object? sender, RoutedEventArgs? e) =>
        ShotsList.ItemsSource = _shots.List(24).Select(f => new Shot(f, ScreenshotStore.Thumb(f.FullName, 240),
            _settings.PublishedShots.FirstOrDefault(p => p.Value == f.Name).Key)).ToList();

    private async void PublishShot(object sender, RoutedEventArgs e)
    {
        if (ShotsList.SelectedItem is not Shot { Id: null } shot) return;
        try
        {
            // A publishing key of 32 hex digits is made once and kept in the settings; RemoveShot
            // must send the same key.
            if (_settings.ShotKey == "") _settings.ShotKey = Guid.NewGuid().ToString("N");
            var id = await _shots.Publish(shot.File.FullName, Nick, _settings.ShotKey);
            _settings.PublishedShots[id] = shot.File.Name;
            _settings.Save();
            RefreshShots(null, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Скриншоты");
        }
    }

    private void OpenShot(object sender, RoutedEventArgs e)
    {
        if (ShotsList.SelectedItem is Shot { Id: { } id }) Open(_shots.ImageUrl(id).ToString());
    }

    private async void RemoveShot(object sender, RoutedEventArgs e)
    {
        if (ShotsList.SelectedItem is not Shot { Id: { } id }) return;
        try
        {
            // The local id is dropped only after the site removal succeeds, so a failure leaves
            // the shot marked as published.
            await _shots.Remove(id, _settings.ShotKey);
            _settings.PublishedShots.Remove(id);
            _settings.Save();
            RefreshShots(null, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Скриншоты");
        }
    }

    private void OpenLink(object sender, RoutedEventArgs e)
    {
        // Link items carry their URL in Tag; an empty one does nothing.
        if ((sender as FrameworkElement)?.Tag is string url && url != "") Open(url);
    }

    /// <summary>
    /// UseShellExecute lets URLs and folders open in their default programs rather than being run
    /// as executables.
    /// </summary>
    private static void Open(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
}
