/*
 * Shows the signed-in user's queue as two card lists: cases sent back for a retest and cases newly
 * assigned. MainWindow calls LoadAsync as an IRefreshableView. The method fetches MyWorkAsync,
 * splits its items by IsRetest, maps each through ToCard into a MyWorkCardVm and switches the
 * sections and the empty state on or off. A card's buttons open the case detail or the runner, and
 * the queue is reloaded when either reports true.
 */
using System;
using System.Linq;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;
using System.Windows;
using System.Windows.Controls;

namespace NorleTro.Wpf.Views;

public partial class MyWorkView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;

    public MyWorkView()
    {
        InitializeComponent();
    }

    public async System.Threading.Tasks.Task LoadAsync()
    {
        SetStatus("Loading your queue…");
        HideError();
        var result = await _api.MyWorkAsync();
        if (!result.Ok)
        {
            SetStatus(null);
            ShowError(result.Error);
            // All three areas are collapsed on failure, so lists from an earlier load do not
            // appear beside the error.
            RetestSection.Visibility = Visibility.Collapsed;
            AssignedSection.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }

        var data = result.Data;
        SetStatus(null);
        // Each group keeps the order the server returned.
        var retest = data.Items.Where(i => i.IsRetest).Select(ToCard).ToList();
        var fresh = data.Items.Where(i => !i.IsRetest).Select(ToCard).ToList();
        // A positive server count wins over the list length. For example, Counts.Retest of 0 with
        // three retest items shows "3", while Counts.Retest of 5 with three items shows "5".
        RetestCount.Text = (data.Counts.Retest > 0 ? data.Counts.Retest : retest.Count).ToString();
        AssignedCount.Text = (data.Counts.Assigned > 0 ? data.Counts.Assigned : fresh.Count).ToString();
        RetestList.ItemsSource = retest;
        AssignedList.ItemsSource = fresh;
        RetestSection.Visibility = retest.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AssignedSection.Visibility = fresh.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty state appears only when both groups are empty.
        EmptyState.Visibility = retest.Count == 0 && fresh.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static MyWorkCardVm ToCard(MyWorkItem i)
    {
        var isRetest = i.IsRetest;
        // A note counts only on a retest card, and the reopened line below depends on it.
        var hasNote = isRetest && !string.IsNullOrWhiteSpace(i.ReopenNote);
        var by = Format.ByOn(i.ReopenedBy, i.ReopenedAt);
        // TcNo falls back to the zero-padded id, so FeatureId 42 becomes "TC-0042". Priority shows
        // "P2" when blank, while its brush is still picked from the raw value. The fallback note
        // text is filled in on every card but stays hidden unless ReopenVisibility shows it.
        return new MyWorkCardVm
        {
            FeatureId = i.FeatureId,
            TcNo = string.IsNullOrWhiteSpace(i.TcNo) ? $"TC-{i.FeatureId:D4}" : i.TcNo,
            Name = i.Name,
            App = i.App,
            Priority = string.IsNullOrWhiteSpace(i.Priority) ? "P2" : i.Priority,
            StatusLabel = Palette.StatusLabel(i.Status),
            PriorityBrush = Palette.ForPriority(i.Priority),
            StatusBrush = Palette.ForStatus(i.Status),
            ReopenNote = string.IsNullOrWhiteSpace(i.ReopenNote)
                ? "No reason was recorded. Re-run the case end to end and note anything that looks wrong."
                : i.ReopenNote.Trim(),
            ReopenedLine = by.Length > 0 ? "Re-opened " + by : "",
            ReopenVisibility = isRetest ? Visibility.Visible : Visibility.Collapsed,
            ReopenedLineVisibility = hasNote && by.Length > 0 ? Visibility.Visible : Visibility.Collapsed
        };
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MyWorkCardVm c) return;
        // Reloads the queue only when the detail window returns true.
        if (CaseDetailWindow.Open(Window.GetWindow(this), c.FeatureId))
            await LoadAsync();
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MyWorkCardVm c) return;
        // Reloads the queue only when the runner returns true.
        if (await RunnerWindow.LaunchAsync(Window.GetWindow(this), c.FeatureId))
            await LoadAsync();
    }

    private void SetStatus(string? text)
    {
        StatusText.Text = text ?? "";
        // Passing null hides the status line instead of showing empty text.
        StatusText.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowError(string message) { ErrorText.Text = message; ErrorBox.Visibility = Visibility.Visible; }
    private void HideError() { ErrorBox.Visibility = Visibility.Collapsed; }
}
