/*
 * Runs the automatic mode against simulated processes through Rig, where each Pass lets it look at
 * the machine and returns the action it took. A fullscreen game in front switches Gaming on at the
 * pass after the one that first sees it. Its exit switches back to Normal only on the third pass
 * after. A mode the user picks by hand is left alone until the game is gone, a restarted game is
 * followed by its new pid, and with auto mode off the game is still tracked. The last two tests
 * call the detector directly to show which lists and signals make a process a game.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Games;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;

namespace BrileTia.Tests;

public class AutoModeTests
{
    /// <summary>CS2 in front, fullscreen; a freeze-list app behind it.</summary>
    private static Rig GameRunning()
    {
        var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(200, "explorer.exe");
        p.Start(300, "cs2.exe", parentPid: 200);
        p.Start(400, "jusched.exe");
        p.BringToFront(300, fullscreen: true);
        return rig;
    }

    /// <summary>
    /// Exit and start happen with no pass between them, so a pass never sees the game missing.
    /// </summary>
    private static void Restart(Rig rig, int oldPid, int newPid)
    {
        rig.M.Processes.Exit(oldPid);
        rig.M.Processes.Start(newPid, "cs2.exe");
        rig.M.Processes.BringToFront(newPid, fullscreen: true);
    }

    [Fact]
    public void Auto_mode_switches_the_target_on_for_a_game_and_off_after_it_exits()
    {
        using var rig = GameRunning();
        // The first pass only sees the game; the switch comes on the next one.
        Assert.Equal(AutoAction.None, rig.Pass());
        Assert.Equal(AutoAction.Activate, rig.Pass(5));
        Assert.Equal(ModeId.Gaming, rig.Engine.ActiveMode);
        Assert.Equal("auto:cs2.exe", rig.Engine.State.Reason);
        // jusched.exe is on the freeze list, so Gaming suspends it.
        Assert.True(rig.M.Processes.Get(400).IsSuspended);

        rig.M.Processes.Exit(300);
        // The game must stay gone for two passes. The third deactivates and thaws, and the journal
        // is gone since nothing is left to restore.
        Assert.Equal(AutoAction.None, rig.Pass(5));
        Assert.Equal(AutoAction.None, rig.Pass(5));
        Assert.Equal(AutoAction.DeactivateClean, rig.Pass(5));
        Assert.Equal(ModeId.Normal, rig.Engine.ActiveMode);
        Assert.False(rig.M.Processes.Get(400).IsSuspended);
        Assert.False(File.Exists(rig.JournalPath));
    }

    [Fact]
    public void A_game_the_user_took_control_of_is_left_to_the_user()
    {
        using var rig = GameRunning();
        rig.Pass();
        rig.Pass(5);

        // After a manual switch the running game no longer triggers auto mode, not even when the
        // user picks a third mode.
        rig.UserSwitch(ModeId.Normal);
        Assert.Equal(AutoAction.None, rig.Pass());
        Assert.Equal(ModeId.Normal, rig.Engine.ActiveMode);

        rig.UserSwitch(ModeId.Streaming);
        Assert.Equal(AutoAction.None, rig.Pass());
        Assert.Equal(ModeId.Streaming, rig.Engine.ActiveMode);
        rig.M.Processes.Exit(300);
        // Even after the game exits, auto mode does not switch the user's Streaming off.
        for (var i = 0; i < 3; i++) Assert.Equal(AutoAction.None, rig.Pass(5));
        Assert.Equal(ModeId.Streaming, rig.Engine.ActiveMode);
    }

    [Fact]
    public void A_restarted_game_is_followed_without_an_exit_and_a_declined_one_stays_declined()
    {
        using var rig = GameRunning();
        var changes = new List<DetectedGame?>();
        rig.Auto.GameChanged += changes.Add;
        rig.Pass();
        rig.Pass(5);

        Restart(rig, 300, 301);
        Assert.Equal(AutoAction.None, rig.Pass(20));
        Assert.Equal(301, rig.Auto.CurrentGame!.Key.Pid);
        Assert.Equal(ModeId.Gaming, rig.Engine.ActiveMode);
        // No null change was raised, so the game was never reported as gone during the restart.
        Assert.DoesNotContain(null, changes);

        // Declining by switching to Normal carries over to the restarted game: it is tracked as
        // pid 302, yet Gaming stays off.
        rig.UserSwitch(ModeId.Normal);
        Restart(rig, 301, 302);
        rig.Pass();
        rig.Pass();
        Assert.Equal(302, rig.Auto.CurrentGame!.Key.Pid);
        Assert.Equal(ModeId.Normal, rig.Engine.ActiveMode);
    }

    [Fact]
    public void Auto_mode_off_follows_the_game_and_switches_on_once_it_is_enabled()
    {
        using var rig = GameRunning();
        // While disabled, the game is still detected and named, but no mode changes.
        rig.Auto.Enabled = false;
        rig.Pass();
        Assert.Equal(AutoAction.None, rig.Pass(5));
        Assert.Equal("cs2.exe", rig.Auto.CurrentGame!.Name);
        Assert.Equal(ModeId.Normal, rig.Engine.ActiveMode);

        rig.Auto.Enabled = true;
        // Re-enabling activates on the very next pass, since the game is already known, and only
        // once.
        Assert.Equal(AutoAction.Activate, rig.Pass());
        Assert.Equal(AutoAction.None, rig.Pass());
    }

    [Fact]
    public void The_users_games_not_games_found_games_and_not_game_folders_decide_what_is_a_game()
    {
        using var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(300, "cs2.exe");
        p.Start(400, "mygame.exe");
        p.Start(500, "indie.exe", path: @"D:\SteamLibrary\steamapps\common\Indie\indie.exe");
        p.Start(600, "found.exe");
        // Each detection applies the current settings lists first, so edits between calls take
        // effect; the empty GPU map keeps fullscreen detection out.
        DetectedGame? Detect(int front)
        {
            p.BringToFront(front);
            rig.ApplyLists();
            return rig.Detector.Detect(p.Snapshot(), p.GetForeground(), new Dictionary<int, double>(), p.CurrentSessionId);
        }

        // cs2.exe is found as a known game although found.exe is in front.
        Assert.Equal(("cs2.exe", "known-game"), Detect(600) is { } g1 ? (g1.Name, g1.Reason) : default);
        rig.Settings.NotGames = ["CS2"];
        // The not-games entry "CS2" matches cs2.exe regardless of case and extension.
        Assert.Null(Detect(600));
        rig.Settings.FoundGames = [new FoundGame { Name = "Found", InstallDir = @"E:\Found", Exes = ["found.exe"] }];
        Assert.Equal("library-scan", Detect(600)?.Reason);
        Assert.Null(Detect(400));
        // indie.exe counts because its path lies under steamapps\common, and found.exe from the
        // library scan is not reported while another window is in front.
        Assert.Equal("library-folder", Detect(500)?.Reason);
        rig.Settings.NotGameDirs = [@"D:/SteamLibrary/steamapps/common/Indie/"];
        // The folder matches although it is written with forward slashes and a trailing slash.
        Assert.Null(Detect(500));
        rig.Settings.UserGames = ["MyGame"];
        // A user-listed game is found behind the front window, and the not-games list then
        // overrides it.
        Assert.Equal(("mygame.exe", "user-list"), Detect(500) is { } g2 ? (g2.Name, g2.Reason) : default);
        rig.Settings.NotGames = ["CS2", "mygame"];
        Assert.Null(Detect(500));
    }

    [Fact]
    public void Fullscreen_counts_only_in_front_with_a_loaded_gpu_and_helpers_never()
    {
        using var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(300, "newgame.exe");
        p.Start(400, "gameupdater.exe");
        // GPU load per pid. The game counts at 25 but not at 24; the updater never counts, however
        // loaded, and a game that is not fullscreen is not detected even at 90.
        var gpu = new Dictionary<int, double> { [300] = 25, [400] = 90 };
        DetectedGame? Detect() => rig.Detector.Detect(p.Snapshot(), p.GetForeground(), gpu, p.CurrentSessionId);

        p.BringToFront(300, fullscreen: true);
        Assert.Equal("fullscreen-gpu", Detect()?.Reason);
        gpu[300] = 24;
        Assert.Null(Detect());
        p.BringToFront(400, fullscreen: true);
        Assert.Null(Detect());
        p.BringToFront(300, fullscreen: false);
        gpu[300] = 90;
        Assert.Null(Detect());
    }
}
