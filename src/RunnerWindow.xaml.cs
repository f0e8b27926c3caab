using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;
using NorleTro.Wpf.ViewModels;

namespace NorleTro.Wpf.Views;

/// <summary>
/// Executes an assigned test case the way a tester actually works one: the case
/// and its real authored steps, a verdict per step, then sign-off.
/// </summary>
public partial class RunnerWindow
{
    /// <summary>
    /// Shown by both entry points when a non-admin opens an approved case.
    /// </summary>
    private const string ApprovedLockMessage =
        "This case is closed. You can review the steps and history, but it cannot be executed again unless an admin reopens it.";

    private readonly ApiClient _api = ApiClient.Instance;
    private readonly Feature _feature;
    private readonly Run _run;
    private readonly List<RunStepVm> _steps;
    private int _current;
    /// <summary>
    /// Set while ShowStep moves the rail selection itself, so that code-driven change is not
    /// handled as tester navigation that would sync and navigate again.
    /// </summary>
    private bool _suppressRail;
    /// <summary>
    /// Set only after the server accepts the finish, so closing afterwards skips the leave-run
    /// prompt.
    /// </summary>
    private bool _finished;

    private RunnerWindow(Feature feature, Run run)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _feature = feature;
        _run = run;
        // SentNote and SentEvidence start as the server's copy, so text that is merely reloaded is
        // never sent back on the first sync.
        _steps = run.Steps.Select((s, i) => new RunStepVm
        {
            Index = i,
            Title = s.Title,
            Action = s.Action,
            Expected = s.Expected,
            Note = s.Result?.Note ?? "",
            Evidence = s.Result?.Evidence ?? "",
            SentNote = s.Result?.Note ?? "",
            SentEvidence = s.Result?.Evidence ?? "",
            Verdict = s.Result?.Status ?? "",
        }).ToList();
        BuildHeader();
        StepRail.ItemsSource = _steps;
        // Opens on the first step without a verdict; when every step has one, it opens on step 0.
        var firstPending = _steps.FindIndex(s => !s.HasVerdict);
        _current = firstPending >= 0 ? firstPending : 0;
        ShowStep();
    }

    /// <summary>
    /// Opens the runner for an assigned case. Refuses a case the server will not
    /// start, and an approved case a viewer may look at but not run.
    /// </summary>
    public static async Task<bool> LaunchAsync(Window? owner, int featureId)
    {
        var api = ApiClient.Instance;
        var detail = await api.FeatureDetailAsync(featureId);
        if (!detail.Ok) { FsDialog.Error(owner, "Could not open this case", detail.Error); return false; }
        var loaded = detail.Data;
        // Admins pass the approved lock; everyone else is stopped before a run is started.
        if (loaded.IsApprovedLocked && !AppState.IsAdmin)
        {
            FsDialog.Info(owner, "Approved — view only", ApprovedLockMessage);
            return false;
        }
        var started = await api.StartRunAsync(featureId);
        if (!started.Ok)
        {
            // A 403 means the server refuses this case, so it gets its own title rather than the
            // generic failure.
            FsDialog.Error(owner, started.Status == 403 ? "This case cannot be run" : "Could not start the run", started.Error);
            return false;
        }
        var loadedRun = await api.RunAsync(started.Data.RunId);
        if (!loadedRun.Ok) { FsDialog.Error(owner, "Could not load the run", loadedRun.Error); return false; }
        // An empty run has nothing to verdict, and Finish would report it as all skipped because 0
        // skipped equals 0 steps.
        if (loadedRun.Data.Steps.Count == 0)
        {
            FsDialog.Error(owner, "Nothing to run", "This case has no steps to execute. Ask an admin to author its steps first.");
            return false;
        }
        var window = new RunnerWindow(loaded.Feature, loadedRun.Data);
        // An owner that is not loaded is ignored, and the window centres on the screen instead.
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // True only when Finish succeeded, because that is the only place DialogResult is set to
        // true.
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Reopens a test run that was never finished and carries its recorded step
    /// verdicts straight in, so the runner lands on the first step still without
    /// a verdict. Refuses an approved case unless the user is an admin.
    /// </summary>
    public static async Task<bool> ResumeAsync(Window? owner, int runId)
    {
        var api = ApiClient.Instance;
        var loaded = await api.RunAsync(runId);
        if (!loaded.Ok) { FsDialog.Error(owner, "Could not load the run", loaded.Error); return false; }
        if (loaded.Data.Steps.Count == 0)
        {
            FsDialog.Error(owner, "Nothing to run", "This run has no steps recorded against it.");
            return false;
        }
        // The synthetic feature stays when the run has no case id or the detail lookup fails, and
        // the run still opens.
        var feature = SyntheticFeature(loaded.Data);
        var featureId = loaded.Data.Tc?.FeatureId ?? 0;
        if (featureId > 0)
        {
            var detail = await api.FeatureDetailAsync(featureId);
            if (detail.Ok)
            {
                if (detail.Data.IsApprovedLocked && !AppState.IsAdmin)
                {
                    FsDialog.Info(owner, "Approved — view only", ApprovedLockMessage);
                    return false;
                }
                feature = detail.Data.Feature;
            }
        }
        var window = new RunnerWindow(feature, loaded.Data);
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// The runner's header reads the feature, but a resumed run may not have the
    /// case's detail to hand - only the suite name and the run's app. Build the
    /// smallest honest feature from those so the tile still reads as the right run.
    /// </summary>
    private static Feature SyntheticFeature(Run run) => new()
    {
        Name = string.IsNullOrWhiteSpace(run.SuiteName) ? $"Run #{run.Id}" : run.SuiteName,
        App = run.App,
    };

    private void BuildHeader()
    {
        // A resumed run without its feature has no case number; show the run
        // rather than a blank number.
        var number = _feature.Id > 0 ? _feature.TcNo : $"RUN-{_run.Id}";
        TcText.Text = number;
        Title = number + " · Guided run";

        // A blank priority only displays as P2. Finish checks the raw value, so a blank is never
        // treated as P1.
        var priority = string.IsNullOrWhiteSpace(_feature.Priority) ? "P2" : _feature.Priority!;
        PriorityText.Text = priority;
        PriorityText.Foreground = Palette.ForPriority(priority);
        PriorityPill.BorderBrush = Palette.ForPriority(priority);

        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(_feature.TestType)) meta.Add(_feature.TestType!);
        if (!string.IsNullOrWhiteSpace(_feature.App)) meta.Add(_feature.App!);
        if (!string.IsNullOrWhiteSpace(_feature.Category)) meta.Add(_feature.Category!);
        meta.Add($"run #{_run.Id}");
        MetaText.Text = string.Join("  ·  ", meta);
        NameText.Text = string.IsNullOrWhiteSpace(_feature.Name) ? _run.SuiteName : _feature.Name!;
    }

    private void ShowStep()
    {
        if (_steps.Count == 0) return;
        // Clamps any index set from outside, such as the first missing step chosen by Finish.
        _current = Math.Clamp(_current, 0, _steps.Count - 1);
        var step = _steps[_current];
        StepCounter.Text = $"STEP {_current + 1} OF {_steps.Count}";
        StepTitle.Text = string.IsNullOrWhiteSpace(step.Title) ? $"Step {_current + 1}" : step.Title;
        // An empty instruction blocks nobody - the recorded name still tells the
        // tester what to do - so say plainly when a step went in bare.
        ActionText.Text = string.IsNullOrWhiteSpace(step.Action) ? "(no action was recorded for this step)" : step.Action;
        ExpectedText.Text = string.IsNullOrWhiteSpace(step.Expected) ? "(no expected result was recorded for this step)" : step.Expected;
        NoteBox.Text = step.Note;
        EvidenceBox.Text = step.Evidence;
        HideStepError();

        // SelectedIndex raises SelectionChanged at once, so the flag has to be set around this
        // assignment.
        _suppressRail = true;
        StepRail.SelectedIndex = _current;
        _suppressRail = false;
        StepRail.ScrollIntoView(step);

        PrevBtn.IsEnabled = _current > 0;
        NextBtn.IsEnabled = _current < _steps.Count - 1;
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        var total = _steps.Count;
        var done = _steps.Count(s => s.HasVerdict);
        var passed = _steps.Count(s => s.Verdict == "pass");
        var failed = _steps.Count(s => s.Verdict == "fail");
        var skipped = _steps.Count(s => s.Verdict == "skip");

        ProgressText.Text = $"Step {_current + 1} of {total}";
        TallyText.Text = $"{done}/{total} verdicted  ·  {passed} passed  ·  {failed} failed  ·  {skipped} skipped";
        Progress.Maximum = total;
        Progress.Value = done;

        // Missing verdicts are reported before the all-skipped case. For example, 5 steps with 3
        // verdicted shows "2 step(s) still need a verdict".
        var unverdicted = total - done;
        if (unverdicted > 0)
        {
            GateText.Text = $"{unverdicted} step(s) still need a verdict before this run can be finished.";
            GateText.Foreground = Palette.Warn;
        }
        else if (skipped == total)
        {
            GateText.Text = "Every step is skipped — this run verified nothing and will be rejected at approval.";
            GateText.Foreground = Palette.Warn;
        }
        else
        {
            GateText.Text = "All steps verdicted — ready to finish.";
            GateText.Foreground = Palette.Ok;
        }
    }

    /// <summary>
    /// Keeps a second verdict, a finish or rail navigation from starting while a server call is in
    /// flight.
    /// </summary>
    private void SetBusy(bool busy)
    {
        PassBtn.IsEnabled = !busy;
        FailBtn.IsEnabled = !busy;
        SkipBtn.IsEnabled = !busy;
        FinishBtn.IsEnabled = !busy;
        StepRail.IsEnabled = !busy;
    }

    private void ShowStepError(string message)
    {
        StepError.Text = message;
        StepError.Visibility = Visibility.Visible;
    }

    private void HideStepError() => StepError.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Syncs the on-screen step to the server. A verdicted step records afresh
    /// (verdict + note together); an unverdicted one autosaves its draft only when
    /// the tester has actually typed something, so a step passed over untouched
    /// stays blank rather than getting an empty "note". Returns false only when a save failed.
    /// </summary>
    private async Task<bool> SyncCurrentAsync()
    {
        if (_current < 0 || _current >= _steps.Count) return true;
        var step = _steps[_current];
        step.Note = NoteBox.Text;
        step.Evidence = EvidenceBox.Text;
        // Nothing changed since the last successful send, so no call is made.
        if (step.Note == step.SentNote && step.Evidence == step.SentEvidence) return true;

        ApiResult<OkResp>? result;
        if (step.HasVerdict)
        {
            // A verdicted step is re-recorded with its current verdict, so an edited note never
            // leaves the verdict behind.
            result = await _api.RecordStepAsync(_run.Id, step.Index, step.Verdict, step.Note, step.Evidence);
        }
        else if (step.Note.Trim().Length > 0 || step.Evidence.Trim().Length > 0)
        {
            result = await _api.DraftStepAsync(_run.Id, step.Index, step.Note, step.Evidence);
        }
        else
        {
            return true;
        }
        // Only a successful call marks the text as sent. A failure stays pending and is retried on
        // the next sync; it is shown on the step, and Finish and Close stop on it.
        if (result is { Ok: true })
        {
            step.SentNote = step.Note;
            step.SentEvidence = step.Evidence;
            return true;
        }
        ShowStepError(result.Error);
        return false;
    }

    private async Task GoToAsync(int index)
    {
        if (index == _current || index < 0 || index >= _steps.Count) return;
        // Syncing first reads the boxes for the current step before ShowStep overwrites them with
        // the next one.
        await SyncCurrentAsync();
        _current = index;
        ShowStep();
    }

    /// <summary>
    /// The next step after <paramref name="from"/> with no verdict yet, wrapping to
    /// the start, then returning -1 when every step is verdicted.
    /// </summary>
    private int NextUnverdicted(int from)
    {
        for (var i = from + 1; i < _steps.Count; i++) if (!_steps[i].HasVerdict) return i;
        // The wrap includes the starting step itself. After a verdict on that step it is no longer
        // open, so the result is -1 when it was the last one.
        for (var i = 0; i <= from && i < _steps.Count; i++) if (!_steps[i].HasVerdict) return i;
        return -1;
    }

    private async void Pass_Click(object sender, RoutedEventArgs e) => await VerdictAsync("pass");
    private async void Fail_Click(object sender, RoutedEventArgs e) => await VerdictAsync("fail");
    private async void Skip_Click(object sender, RoutedEventArgs e) => await VerdictAsync("skip");

    private async Task VerdictAsync(string status)
    {
        if (_current < 0 || _current >= _steps.Count) return;
        var step = _steps[_current];
        step.Note = NoteBox.Text;
        step.Evidence = EvidenceBox.Text;
        // A fail with no note is dead weight at approval - the reviewer has
        // nothing to recheck and pushes the run back - so make the tester say
        // what actually happened rather than guessing later.
        if (status == "fail" && step.Note.Trim().Length == 0)
        {
            ShowStepError("A note is required to fail a step — describe what actually happened.");
            NoteBox.Focus();
            return;
        }

        HideStepError();
        SetBusy(true);
        var result = await _api.RecordStepAsync(_run.Id, step.Index, status, step.Note, step.Evidence);
        SetBusy(false);
        if (!result.Ok)
        {
            ShowStepError(result.Error);
            return;
        }
        // The local verdict changes only after the server accepts it, so a failed call leaves the
        // step as it was.
        step.Verdict = status;
        step.SentNote = step.Note;
        step.SentEvidence = step.Evidence;

        var next = NextUnverdicted(_current);
        // When no step is left open, the view stays on this step and only the tally refreshes.
        if (next >= 0) { _current = next; ShowStep(); }
        else UpdateProgress();
    }

    private async void StepRail_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRail) return;
        // SelectedIndex is -1 when the rail selection is cleared, and that is ignored.
        if (StepRail.SelectedIndex >= 0) await GoToAsync(StepRail.SelectedIndex);
    }

    private async void Prev_Click(object sender, RoutedEventArgs e) => await GoToAsync(_current - 1);
    private async void Next_Click(object sender, RoutedEventArgs e) => await GoToAsync(_current + 1);

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        // Sync first so the last typed note and evidence are saved and counted in the checks
        // below.
        if (!await SyncCurrentAsync()) return;
        var missing = _steps.Where(s => !s.HasVerdict).ToList();
        if (missing.Count > 0)
        {
            // Lists at most 12 numbers. With 15 missing, 12 are shown followed by an ellipsis.
            var numbers = string.Join(", ", missing.Take(12).Select(s => "#" + s.Number));
            if (missing.Count > 12) numbers += ", …";
            FsDialog.Info(this, "Every step needs a verdict",
                $"{missing.Count} step(s) have no verdict yet: {numbers}\n\n" +
                "A blank step means untested behaviour, so the approval gate rejects the whole run and sends the case back " +
                "to you. Give every step Pass, Fail or Skip first.");
            // Index matches the list position, because it came from Select's index when the steps
            // were built.
            _current = missing[0].Index;
            ShowStep();
            return;
        }

        int passed = _steps.Count(s => s.Verdict == "pass");
        int failed = _steps.Count(s => s.Verdict == "fail");
        var skipped = _steps.Count(s => s.Verdict == "skip");

        // An all-skipped run is rejected at approval; stop it here.
        if (skipped == _steps.Count)
        {
            FsDialog.Info(this, "A run cannot be every step skipped",
                "Every step is marked Skip, so this run verified nothing. The approval gate rejects all-skipped runs and re-assigns the case.\n\n" +
                "Verdict at least one step Pass or Fail, or close this run without finishing.");
            return;
        }

        var concerns = new List<string>();
        // These concerns only warn inside the finish window and do not block submission.
        var isSecurityOrP1 = string.Equals(_feature.Priority, "P1", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(_feature.TestType, "security", StringComparison.OrdinalIgnoreCase);
        // Evidence on any one step satisfies the check for the whole run.
        bool anyEvidence = _steps.Any(s => s.Evidence.Trim().Length > 0);
        if (isSecurityOrP1 && !anyEvidence)
        {
            concerns.Add("This is a " +
                         (string.Equals(_feature.TestType, "security", StringComparison.OrdinalIgnoreCase) ? "security" : "P1") +
                         " case, and no step carries evidence. The approval gate requires at least one evidence artefact on these — without it your sign-off will be sent back.");
        }

        if (skipped > 0)
        {
            concerns.Add($"{skipped} step(s) are skipped. Skipped steps verify nothing, so only skip a " +
                         "step that genuinely does not apply here.");
        }

        // The finish window shows every step's verdict and any concerns before sign-off.
        var steps = _steps.Select(s => new StepVerdictVm
        {
            Label = s.Number + ". " + (string.IsNullOrWhiteSpace(s.Title) ? s.Action : s.Title),
            Verdict = s.VerdictLabel,
            VerdictBrush = s.VerdictBrush,
        }).ToList();

        var title = "Finish " + TcText.Text;
        var comment = FinishWindow.Ask(this, title, steps, passed, failed, skipped, string.Join("\n\n", concerns));
        // A null reply leaves the run open and unchanged.
        if (comment is null) return;

        SetBusy(true);
        var result = await _api.FinishRunAsync(_run.Id, comment);
        SetBusy(false);
        if (!result.Ok)
        {
            FsDialog.Error(this, "Could not finish the run", result.Error);
            return;
        }

        _finished = true;
        var done = result.Data;
        // The message follows the status the server returns, not the local pass and fail counts.
        var verdictPassed = string.Equals(done.Status, "passed", StringComparison.OrdinalIgnoreCase);
        var message = verdictPassed
            ? $"All {passed} step(s) passed. {TcText.Text} is signed off and is now waiting for an " +
              "admin to approve it."
            : $"{failed} step(s) failed, so {TcText.Text} has come back to you as failed.";
        if (done.BugsCreated > 0) message += $"\n\n{done.BugsCreated} bug(s) were opened from the failed steps.";

        FsDialog.Info(this, verdictPassed ? "Signed off" : "Run finished — failed", message);
        DialogResult = true;
        Close();
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!await SyncCurrentAsync()) return;
        // Asks only when something is verdicted and the run is not finished. An untouched run
        // closes without a prompt.
        if (!_finished && _steps.Any(s => s.HasVerdict)
            && !FsDialog.Confirm(this, "Leave this run?",
                "Your step verdicts are saved on the server, but the case is not signed off until a run is finished. Leaving now keeps it in your queue.",
                "Leave run", "Keep testing"))
        {
            return;
        }
        DialogResult = false;
        Close();
    }
}
