/*
 * Shows a read-only report for one test run in a modal window. Open creates the window, and once
 * it has loaded it fetches the run through the shared ApiClient, then either shows the error or
 * calls Render. Render maps the status to a label and brush, builds the meta line, turns each step
 * into a ReportStepVm row, counts verdicts from those rows, and shows Resume only for the current
 * user's in-progress run. Resume hands off to RunnerWindow, then closes or reloads. RunRowVm is a
 * separate init-only row model for run lists, with hidden-by-default parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>Read-only report of a single test run.</summary>
public partial class RunReportWindow : Window
{
    private readonly ApiClient _api = ApiClient.Instance;
    private readonly int _runId;

    /// <summary>
    /// Private, so callers go through Open.
    /// </summary>
    private RunReportWindow(int runId)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _runId = runId;
        // Loading waits for Loaded so the named controls exist before LoadAsync touches them.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Show the report for a run as a modal dialog.</summary>
    public static void Open(Window owner, int runId)
    {
        var w = new RunReportWindow(runId);
        // An owner that is not loaded yet is ignored, and the dialog is centred on screen instead.
        if (owner is not null && owner.IsLoaded) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
    }

    private async Task LoadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        // The error box is hidden before each fetch, so a reload after a failure clears the old
        // message.
        ErrorBox.Visibility = Visibility.Collapsed;
        var r = await _api.RunAsync(_runId);
        BusyText.Visibility = Visibility.Collapsed;
        // On failure nothing is rendered, so any earlier content stays on screen.
        if (!r.Ok) { ErrorText.Text = r.Error; ErrorBox.Visibility = Visibility.Visible; return; }
        Render(r.Data!);
    }

    private void Render(Run run)
    {
        RunRefText.Text = $"RUN-{run.Id}";
        Title = $"RUN-{run.Id} · report";

        // Matching ignores case. For example, "PASSED" shows as "Passed", a blank status shows as
        // "Unknown", and any other value is shown as sent.
        var status = run.Status.ToLowerInvariant() switch
        {
            "in_progress" => "In progress",
            "passed" => "Passed",
            "failed" => "Failed",
            _ => string.IsNullOrWhiteSpace(run.Status) ? "Unknown" : run.Status
        };
        // This one brush colours the status text, the pill border and the progress bar.
        var brush = run.Status.ToLowerInvariant() switch
        {
            "in_progress" => Palette.Warn,
            "passed" => Palette.Ok,
            "failed" => Palette.Bad,
            _ => Palette.Muted
        };
        StatusText.Text = status;
        StatusText.Foreground = brush;
        StatusPill.BorderBrush = brush;

        TcText.Text = run.Tc?.TcNo ?? "";
        // Falls back to the suite id when the run has no suite name.
        NameText.Text = string.IsNullOrWhiteSpace(run.SuiteName) ? run.SuiteId : run.SuiteName;

        var bits = new List<string>();
        if (!string.IsNullOrWhiteSpace(run.App)) bits.Add(AppState.AppName(run.App));
        if (!string.IsNullOrWhiteSpace(run.Tester)) bits.Add($"by {run.Tester}");
        if (!string.IsNullOrWhiteSpace(run.Environment)) bits.Add(run.Environment);
        if (!string.IsNullOrWhiteSpace(run.Build)) bits.Add($"build {run.Build}");

        // Sign-off decision, if one has been made.
        if (!string.IsNullOrWhiteSpace(run.AdminStatus))
        {
            var by = string.IsNullOrWhiteSpace(run.AdminBy) ? "" : $" by {run.AdminBy}";
            bits.Add($"admin: {run.AdminStatus}{by}");
        }
        if (run.BugsCreated > 0) bits.Add($"{run.BugsCreated} bug(s) opened");
        // Only the parts that are present are joined, so a run with none gets empty text.
        MetaText.Text = string.Join("  ·  ", bits);

        // The projection index gives the 1-based step number, and untitled steps become "Step 3"
        // and so on.
        var steps = run.Steps.Select((s, i) =>
        {
            var v = s.Result?.Status ?? "";
            var note = s.Result?.Note ?? "";
            var ev = s.Result?.Evidence ?? "";
            return new ReportStepVm
            {
                Number = (i + 1).ToString(),
                Title = string.IsNullOrWhiteSpace(s.Title) ? $"Step {i + 1}" : s.Title,
                VerdictLabel = string.IsNullOrWhiteSpace(v) ? "NO VERDICT" : v.ToUpperInvariant(),
                VerdictBrush = string.IsNullOrWhiteSpace(v) ? Palette.Warn : Palette.ForVerdict(v),
                Action = s.Action,
                ActionVisibility = string.IsNullOrWhiteSpace(s.Action) ? Visibility.Collapsed : Visibility.Visible,
                Expected = string.IsNullOrWhiteSpace(s.Expected) ? "" : "Expected: " + s.Expected,
                ExpectedVisibility = string.IsNullOrWhiteSpace(s.Expected) ? Visibility.Collapsed : Visibility.Visible,
                Note = note,
                NoteVisibility = string.IsNullOrWhiteSpace(note) ? Visibility.Collapsed : Visibility.Visible,
                Evidence = string.IsNullOrWhiteSpace(ev) ? "" : "📎 " + ev,
                EvidenceVisibility = string.IsNullOrWhiteSpace(ev) ? Visibility.Collapsed : Visibility.Visible,
            };
        }).ToList();
        StepList.ItemsSource = steps;

        var total = steps.Count;
        // The tallies compare the upper-cased labels. For example, verdicts "pass", "Fail" and
        // none give "2/3 answered · 1 passed · 1 failed · 0 skipped". A verdict outside pass, fail
        // and skip counts as answered but falls in no bucket.
        var answered = steps.Count(s => s.VerdictLabel != "NO VERDICT");
        var passed = steps.Count(s => s.VerdictLabel == "PASS");
        var failed = steps.Count(s => s.VerdictLabel == "FAIL");
        var skipped = steps.Count(s => s.VerdictLabel == "SKIP");
        TallyText.Text = $"{answered}/{total} answered  ·  {passed} passed  ·  {failed} failed  ·  {skipped} skipped";
        // Math.Max keeps the maximum at 1 or more, so a run with no steps shows an empty bar.
        Progress.Maximum = Math.Max(1, total);
        Progress.Value = answered;
        Progress.Foreground = brush;

        NotesText.Text = run.Notes.Trim();
        // The visibility test uses the untrimmed notes, while the text shown is trimmed.
        NotesBox.Visibility = string.IsNullOrWhiteSpace(run.Notes) ? Visibility.Collapsed : Visibility.Visible;

        // The owner can pick their own unfinished run back up.
        var mine = !string.IsNullOrWhiteSpace(AppState.Me.Email) &&
                       string.Equals(run.Tester, AppState.Me.Email, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(AppState.Me.Name) &&
                       string.Equals(run.Tester, AppState.Me.Name, StringComparison.OrdinalIgnoreCase);
        // The tester field is matched case-insensitively against the user's email or name, and
        // blank identity fields never match. && binds tighter than ||, so each pair is checked on
        // its own.
        ResumeBtn.Visibility = run.Status.Equals("in_progress", StringComparison.OrdinalIgnoreCase) && mine
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        // When ResumeAsync returns true the report closes; otherwise it is reloaded to pick up any
        // changes made while the runner was open.
        if (await RunnerWindow.ResumeAsync(this, _runId)) Close();
        else await LoadAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>One list row: a run.</summary>
public sealed class RunRowVm
{
    public int RunId { get; init; }
    public string RunRef { get; init; } = "";
    public string Name { get; init; } = "";
    public string MetaLine { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public Brush StatusBrush { get; init; } = Palette.Muted;
    public string AdminStatusLabel { get; init; } = "";
    public Visibility AdminStatusVisibility { get; init; } = Visibility.Collapsed;
    public string ProgressLine { get; init; } = "";
    /// <summary>
    /// Defaults to 1 so an unset row never has a zero maximum.
    /// </summary>
    public double ProgressMax { get; init; } = 1;
    public double ProgressValue { get; init; }
    public Visibility ResumeVisibility { get; init; } = Visibility.Collapsed;
}
