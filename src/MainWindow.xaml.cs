/*
 * Runs the launcher window. On load it confirms the launcher's own startup, opens a game folder
 * and fetches the signed current release once. It then either hands over to a newer launcher or
 * brings the folder up to that release. Every button handler goes through Run, which disables the
 * controls, shows any failure and re-enables each control by what is known: ready after a complete
 * update, folder after Open, release after the first fetch. All jobs share one closing token, so
 * closing the window cancels whatever is running before the CDN client is disposed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Galnelia.Windows;

public partial class MainWindow : Window
{
    readonly ReleaseIdentity identity;
    readonly string? directory;
    /// <summary>
    /// Read once and set as the data context, so bindings in the window edit this same object and
    /// the handlers save it.
    /// </summary>
    readonly Preferences preferences = Preferences.Read();
    readonly CancellationTokenSource closing = new();
    readonly Cdn cdn;
    GameFolder? folder;
    /// <summary>
    /// Fetched on the first Update and then kept, so later repairs and folder changes reuse it
    /// instead of asking the CDN again.
    /// </summary>
    Release? release;
    /// <summary>
    /// True only after GameUpdater.Apply has completed; it is the only gate on the play button.
    /// </summary>
    bool ready;

    internal MainWindow(ReleaseIdentity identity, string? directory)
    {
        InitializeComponent();
        this.identity = identity;
        this.directory = directory;
        // GALNELIA_CDN points the launcher at another update server, such as the stand-in on
        // loopback; without it the production CDN is used.
        cdn = new Cdn(identity.PublicKey,
            Uri.TryCreate(Environment.GetEnvironmentVariable("GALNELIA_CDN"), UriKind.Absolute, out var endpoint) ? endpoint : null);
        DataContext = preferences;
        // Start goes through Run so a startup failure lands in the message text and the buttons
        // still come back.
        Loaded += async (_, _) => await Run(Start);
        Closed += (_, _) =>
        {
            closing.Cancel();
            cdn.Dispose();
        };
    }

    async Task Start()
    {
        await Installation.ConfirmStartup(preferences, Installation.Self, closing.Token);
        // A directory given to the constructor wins over the saved one, and an empty saved choice
        // falls back to Installation.Suggested.
        Open(directory ?? (string.IsNullOrEmpty(preferences.GameDir) ? Installation.Suggested() : preferences.GameDir));
        await Update(false);
    }

    void Open(string path)
    {
        folder = new GameFolder(path);
        FolderText.Text = "Pasta do jogo: " + folder.Root;
        ListBackups();
    }

    async Task Update(bool repair)
    {
        // Cleared first so a failed or cancelled update leaves Play disabled until a later update
        // completes.
        ready = false;
        if (release is null)
        {
            release = await cdn.Current(closing.Token);
            VersionText.Text = $"Jogo {release.Version} · launcher {identity.Version}";
            NotesText.Text = release.Notes;
            if (Installation.UpgradeOffered(release, identity, preferences))
            {
                // Captured so the progress callback can show downloaded bytes against the
                // launcher's full size.
                var size = release.Launcher.Size;
                try
                {
                    await Installation.Upgrade(release.Launcher, preferences, cdn,
                        ((IProgress<long>)new Progress<long>(bytes => Show("Atualizando o launcher", bytes, size))).Report, closing.Token);
                    // The new copy is already running and waits for this one to release the mutex.
                    Application.Current.Shutdown();
                    // Returning here skips the game update in this instance.
                    return;
                }
                catch (Exception failure) when (failure is not OperationCanceledException)
                {
                    // A failed launcher upgrade is shown but does not stop the game update below,
                    // while cancellation still propagates to Run.
                    MessageText.Text = failure.Message;
                }
            }
        }
        // folder! holds because both Start and FolderClicked call Open before Update.
        await new GameUpdater(folder!, cdn).Apply(release, repair, new Progress<UpdateProgress>(Report), closing.Token);
        ready = true;
        ListBackups();
        // The shortcut is installed only after the update succeeded, since any exception skips
        // this line.
        Installation.InstallShortcut(folder!, identity.Version, release.Launcher);
    }

    void Report(UpdateProgress update)
    {
        var label = update.Phase switch
        {
            "verify" => "Verificando arquivos",
            "download" => "Baixando",
            "waiting" => "Feche o jogo para continuar a atualização",
            "install" => "Instalando",
            "done" => "Jogo atualizado",
            _ => update.Phase
        };
        if (update.Current is not null) label += ": " + update.Current;
        // Downloads count bytes against the total, and every other phase counts files done against
        // the file count, so "Baixando: data.txt" moves with bytes.
        if (update.Phase == "download") Show(label, update.Bytes, update.Total);
        else Show(label, update.Done, update.Count);
    }

    void Show(string label, long done, long total)
    {
        // Math.Max keeps the maximum at least 1, so a total of zero shows an empty bar of 0 out of
        // 1.
        Bar.Maximum = Math.Max(1, total);
        Bar.Value = done;
        PhaseText.Text = label;
    }

    /// <summary>
    /// Only player files whose state records a backup are listed, so the list names exactly what
    /// Restore can put back.
    /// </summary>
    void ListBackups() =>
        Backups.ItemsSource = folder!.ReadState().Player.Where(entry => !string.IsNullOrEmpty(entry.Value.Backup)).Select(entry => entry.Key).ToList();

    async Task Run(Func<Task> job)
    {
        Enable(false);
        MessageText.Text = "";
        try
        {
            await job();
        }
        catch (Exception failure)
        {
            // Work cut short by closing the window has nothing left to report.
            if (!closing.IsCancellationRequested) MessageText.Text = failure.Message;
        }
        // Reached after success and failure alike; each button is still gated by the state checked
        // in Enable.
        Enable(true);
    }

    void Enable(bool enabled)
    {
        PlayButton.IsEnabled = enabled && ready;
        RepairButton.IsEnabled = enabled && folder is not null;
        FolderButton.IsEnabled = enabled;
        // Restore needs the release's executable, so it waits for the first fetch as well as a
        // folder.
        RestoreButton.IsEnabled = enabled && folder is not null && release is not null;
    }

    async void PlayClicked(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await new GameUpdater(folder!, cdn).Launch(release!, closing.Token);
        // Close raises Closed, which cancels the token and disposes the CDN client, so this runs
        // only after Launch has returned.
        if (preferences.CloseOnPlay) Close();
    });

    async void RepairClicked(object sender, RoutedEventArgs e) => await Run(() => Update(true));

    async void FolderClicked(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var dialog = new OpenFolderDialog { Title = "Escolha a pasta do jogo", InitialDirectory = folder?.Root ?? "" };
        // A cancelled dialog returns before anything changes, leaving the folder and preferences
        // as they were.
        if (dialog.ShowDialog(this) != true) return;
        Open(dialog.FolderName);
        // The root as GameFolder holds it is saved, not the raw dialog text.
        preferences.GameDir = folder!.Root;
        preferences.Save();
        await Update(false);
    });

    async void RestoreClicked(object sender, RoutedEventArgs e) => await Run(() =>
    {
        // With nothing selected the restore is skipped, but the list is still refreshed.
        if (Backups.SelectedItem is string path) new GameUpdater(folder!, cdn).Restore(path, release!.Executable);
        ListBackups();
        return Task.CompletedTask;
    });

    void CloseOnPlayClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Called from an event handler, so a failed save is shown in the message text instead
            // of being thrown.
            preferences.Save();
        }
        catch (Exception failure)
        {
            MessageText.Text = failure.Message;
        }
    }
}
