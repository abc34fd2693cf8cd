/*
 * One poll of the game per call. It finds the game's process among the modules it knows, keeps the
 * process and one ProcessMemory reader until that process ends or the poller is disposed, and
 * keeps the date as a DateStamp. While the mode is not Active, a module whose time has run out is
 * reported as expired. The actions that are on are handled once per IntervalSeconds; nothing is
 * written into the game.
 */
using System.ComponentModel;
using System.Diagnostics;

internal sealed class StatusPoller : IDisposable
{
    private readonly IReadOnlyDictionary<ModuleKey, DateOnly> modules;
    private readonly Func<DateOnly> today;
    private Process? game;
    private ModuleKey module;
    private ProcessMemory? memory;
    private DateStamp date;
    private DateTime? lastActions;
    private MessageKey? handled;

    public StatusPoller()
        : this(ExpiryConfig.Modules, () => DateOnly.FromDateTime(DateTime.Today))
    {
    }

    /// <summary>
    /// The modules with their last unlicensed dates, and the clock the date is estimated from.
    /// </summary>
    internal StatusPoller(IReadOnlyDictionary<ModuleKey, DateOnly> modules, Func<DateOnly> today)
    {
        this.modules = modules;
        this.today = today;
    }

    public StatusReport Poll(Func<FMEasyMode.Settings> readSettings, Func<DisplayMode> readMode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        FMEasyMode.Settings settings = readSettings();
        if (game is { HasExited: true }) Close();
        if (game is null && !FindGame())
        {
            return new StatusReport((MessageKey)"GameNotRunning", null, null, false, false, false, null);
        }

        // The game's own date is not located in its memory, so it is estimated from the clock.
        date = new DateStamp(today(), approximate: true);
        if (readMode() != DisplayMode.Active && date.IsAfter(modules[module]))
        {
            return new StatusReport((MessageKey)"ModuleExpired", module, new MessageKey("ModuleExpiredDetail", new object[] { module.Name }), false, true, true, null);
        }

        if (!settings.HasActions)
        {
            return new StatusReport((MessageKey)"ActionsOff", module, null, false, true, false, null);
        }

        MessageKey? notification = null;
        if (memory is null)
        {
            try
            {
                memory = new ProcessMemory(game!);
            }
            catch (Exception exception) when (exception is Win32Exception or DllNotFoundException)
            {
                return new StatusReport((MessageKey)"GameReadFailed", null, new MessageKey("ErrorDetail", new object[] { exception.Message }), true, false, false, null);
            }
            notification = new MessageKey("GameFound", new object[] { module.Name });
        }

        DateTime now = DateTime.UtcNow;
        if (lastActions is null || now - lastActions >= TimeSpan.FromSeconds(settings.IntervalSeconds))
        {
            lastActions = now;
            string[] actions = new[] { ("Fitness", settings.Fitness), ("Heal", settings.Heal), ("Morale", settings.Morale), ("Tactical", settings.Tactical) }
                .Where(action => action.Item2)
                .Select(action => Localizer.Translate(action.Item1))
                .ToArray();
            handled = new MessageKey("ActionsHandled", new object[] { string.Join(", ", actions), now.ToLocalTime().ToString("T") });
        }

        return new StatusReport((MessageKey)"GameAttached", module, handled, false, true, false, notification);
    }

    private bool FindGame()
    {
        foreach (ModuleKey candidate in modules.Keys)
        {
            Process[] processes = Process.GetProcessesByName(candidate.Name);
            if (processes.Length == 0) continue;
            foreach (Process other in processes.Skip(1)) other.Dispose();
            game = processes[0];
            module = candidate;
            return true;
        }
        return false;
    }

    private void Close()
    {
        memory?.Dispose();
        game?.Dispose();
        memory = null;
        game = null;
        lastActions = null;
        handled = null;
    }

    public void Dispose()
    {
        Close();
    }
}
