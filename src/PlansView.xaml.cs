/*
 * Lists test plans for one category ("active", "completed" or "all"), fetched through the shared
 * API client and turned into card view models that the plan list displays. LoadAsync waits for app
 * names and then calls ReloadAsync, which does the fetch and fills the list, the counts, the error
 * box or the empty state. Switching category, or a successful close, re-open, case edit or plan
 * creation, ends in another ReloadAsync. The _reloads counter lets only the newest of several
 * overlapping reloads change the screen. Admin status from AppState decides which of the new,
 * close and re-open controls appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views
{
    public partial class PlansView : UserControl, IRefreshableView
    {
        private readonly ApiClient _api = ApiClient.Instance;
        /// <summary>
        /// Starts on "active" and is later set from a category button's Tag, then passed unchanged
        /// to PlansAsync and compared with the same three strings in ReloadAsync and PaintSegments.
        /// </summary>
        private string _category = "active";
        /// <summary>
        /// Counts reloads, so a reply that arrives after a newer request was made is dropped.
        /// </summary>
        private int _reloads;

        public PlansView()
        {
            InitializeComponent();
            // Hiding the button is only visual; NewPlan_Click checks admin status again.
            NewPlanBtn.Visibility = AppState.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        }

        public async System.Threading.Tasks.Task LoadAsync()
        {
            // Awaited before the first reload, so it has finished before ToCard asks
            // AppState.AppName for chip labels.
            await AppState.AppNamesAsync();
            await ReloadAsync();
        }

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            // Indicators are reset before the request, so an error or empty state from an earlier
            // category does not stay visible while loading.
            BusyText.Visibility = Visibility.Visible;
            ErrorBox.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;

            // Example: clicking Completed and then All quickly gives the first call 1 and the
            // second call 2; when the first reply lands _reloads is 2, so it returns without
            // touching anything, including BusyText.
            var reload = ++_reloads;
            var r = await _api.PlansAsync(_category);
            if (reload != _reloads) return;
            BusyText.Visibility = Visibility.Collapsed;
            if (!r.Ok)
            {
                // The list and counts are cleared on failure so cards from the previous category
                // are not shown under an error.
                PlanList.ItemsSource = null;
                BucketCounts.Text = "";
                ErrorText.Text = r.Error;
                ErrorBox.Visibility = Visibility.Visible;
                return;
            }

            // Data is taken as non-null whenever Ok is true.
            var d = r.Data!;
            // Both bucket counts come from the reply and are shown whatever category is selected.
            BucketCounts.Text = $"{d.ActiveCount} active  ·  {d.CompletedCount} completed";

            var cards = d.Plans.Select(ToCard).ToList();
            PlanList.ItemsSource = cards;

            if (cards.Count == 0)
            {
                // "all" and any other value fall to the default title, and only "completed" gets
                // its own body text.
                EmptyTitle.Text = _category switch
                {
                    "active" => "No active plans",
                    "completed" => "No completed plans yet",
                    _ => "No plans yet",
                };
                EmptyBody.Text = _category == "completed"
                    ? "A plan moves here on its own once every case in it is approved."
                    : "A plan groups test cases by app, priority and surface so a tester can work through them as one batch.";
                EmptyState.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one card from a plan, reading AppState for app names and admin status.
        /// </summary>
        private static PlanCardVm ToCard(Plan p)
        {
            var done = p.IsCompleted;

            string statusLabel;
            Brush statusBrush;
            // Completion takes precedence over Status, and Status matches "in_progress"
            // case-insensitively; any other value shows as Open.
            if (done)
            {
                statusLabel = "✅ Completed";
                statusBrush = Palette.Ok;
            }
            else if (p.Status.Equals("in_progress", StringComparison.OrdinalIgnoreCase))
            {
                (statusLabel, statusBrush) = ("In progress", Palette.Accent);
            }
            else
            {
                (statusLabel, statusBrush) = ("Open", Palette.Muted);
            }

            // Meta parts go in a fixed order (assignee, due, estimate, overdue, deadline, case
            // count) and are joined with a middle dot.
            var meta = new List<string> { string.IsNullOrWhiteSpace(p.Assignee) ? "unassigned" : "assigned to " + p.Assignee };
            if (!string.IsNullOrWhiteSpace(p.DueDate)) meta.Add("due " + p.DueDate);
            // The server's readable estimate is preferred, else EstMinutes is formatted; an
            // estimate reading exactly "0m" is left out.
            var est = string.IsNullOrWhiteSpace(p.EstHuman) ? Format.Minutes(p.EstMinutes) : p.EstHuman;
            if (!string.IsNullOrWhiteSpace(est) && est != "0m") meta.Add("⏱ est " + est);
            // Overdue and deadline notes apply only to unfinished plans.
            if (!done && p.Overdue) meta.Add("⚠ OVERDUE");
            if (!done && !string.IsNullOrWhiteSpace(p.DeadlineHuman)) meta.Add("deadline " + p.DeadlineHuman);
            if (p.MemberCount > 0) meta.Add($"{p.MemberCount} case(s)");

            // Blank app ids are skipped; if none remain, one muted "All apps" chip is shown
            // instead of an empty row.
            var apps = p.Apps
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => new ChipVm(AppState.AppName(a), Palette.Accent)).ToList();
            if (apps.Count == 0) apps.Add(new ChipVm("All apps", Palette.Muted));

            // Surfaces follow the same rule, with label and colour taken from Surface for each
            // value.
            var surfaces = p.Platforms
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => new ChipVm(Surface.Label(s), Surface.Brush(s))).ToList();
            if (surfaces.Count == 0) surfaces.Add(new ChipVm("All surfaces", Palette.Muted));

            // Who closed it and when — collapsed away on an open plan.
            var closedHeadline = "";
            var closedDetail = "";
            if (done)
            {
                closedHeadline = p.IsAutoClosed
                    ? "✅ Closed automatically — every case was approved"
                    : "✅ Closed";
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(p.ClosedBy)) parts.Add(p.ClosedBy);
                // The readable close time is preferred, else ClosedAt is formatted by
                // Format.Stamp.
                var at = !string.IsNullOrWhiteSpace(p.ClosedAtHuman) ? p.ClosedAtHuman : Format.Stamp(p.ClosedAt);
                if (!string.IsNullOrWhiteSpace(at)) parts.Add(at);
                // Example: ClosedBy set and no usable time gives just the name; neither set gives
                // the fallback sentence.
                closedDetail = parts.Count > 0 ? string.Join("  ·  ", parts) : "No close details were recorded.";
            }

            // Close shows for admins on open plans and Reopen for admins on completed ones, never
            // both; Ready needs ReadyToComplete and an unfinished plan.
            return new PlanCardVm
            {
                PlanId = p.Id,
                PlanRef = $"#{p.Id}",
                Title = string.IsNullOrWhiteSpace(p.Title) ? "(untitled plan)" : p.Title,
                MetaLine = string.Join("  ·  ", meta),
                Notes = p.Notes.Trim(),
                NotesVisibility = string.IsNullOrWhiteSpace(p.Notes) ? Visibility.Collapsed : Visibility.Visible,
                StatusLabel = statusLabel,
                StatusBrush = statusBrush,
                TotalCount = p.Progress.Total.ToString(),
                CompletedCount = p.Progress.CompletedOrDerived.ToString(),
                PendingCount = p.Progress.PendingOrDerived.ToString(),
                AppChips = apps,
                SurfaceChips = surfaces,
                ClosedHeadline = closedHeadline,
                ClosedDetail = closedDetail,
                ClosedVisibility = done ? Visibility.Visible : Visibility.Collapsed,
                ReadyVisibility = p.ReadyToComplete && !done ? Visibility.Visible : Visibility.Collapsed,
                CloseVisibility = AppState.IsAdmin && !done ? Visibility.Visible : Visibility.Collapsed,
                ReopenVisibility = AppState.IsAdmin && done ? Visibility.Visible : Visibility.Collapsed,
            };
        }

        private async void Category_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from a non-button, a button without a string Tag, or the current category do
            // nothing, which avoids a redundant reload.
            if ((sender as Button)?.Tag is not string tag || tag == _category) return;
            _category = tag;
            // Painted before the await so the highlight changes at once, not after the reply.
            PaintSegments();
            await ReloadAsync();
        }

        private void PaintSegments()
        {
            var on = (Style)FindResource("PrimaryButton");
            var off = (Style)FindResource("SubtleButton");
            ActiveBtn.Style = _category == "active" ? on : off;
            CompletedBtn.Style = _category == "completed" ? on : off;
            AllBtn.Style = _category == "all" ? on : off;
        }

        private async void OpenCases_Click(object sender, RoutedEventArgs e)
        {
            // The card is the DataContext of the clicked element inside the list item.
            if ((sender as FrameworkElement)?.DataContext is not PlanCardVm card) return;
            // Reloads only when the cases window reports true.
            if (PlanCasesWindow.Open(Window.GetWindow(this), card.PlanId))
                await ReloadAsync();
        }

        private async void Close_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PlanCardVm card) return;
            var owner = Window.GetWindow(this);
            // Nothing is sent unless the user confirms.
            if (!FsDialog.Confirm(owner,
                    "Move this plan to Completed?",
                    $"{card.Title}\n\nPlans normally close themselves once every case is approved. " +
                    "Closing it by hand now marks it done even though the automatic close has not fired yet.\n\n" +
                    "The server refuses if any case is still unapproved.",
                    "Move to Completed", "Cancel"))
                return;

            var r = await _api.ClosePlanAsync(card.PlanId);
            // A 409 status gets its own title; other failures use a generic one, both with the
            // server's error text.
            if (!r.Ok)
            {
                FsDialog.Error(owner,
                    r.Status == 409 ? "This plan is not finished" : "Could not close the plan",
                    r.Error);
                return;
            }
            // A close that the server reports as already done is still a success, so the list
            // reloads after the notice.
            if (r.Data?.AlreadyClosed == true)
                FsDialog.Info(owner, "Already closed", "This plan had already been moved to Completed.");
            await ReloadAsync();
        }

        private async void Reopen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PlanCardVm card) return;
            var owner = Window.GetWindow(this);
            if (!FsDialog.Confirm(owner,
                    "Re-open this plan?",
                    $"{card.Title}\n\nThe plan moves back to Active. Re-opening any case in a completed plan " +
                    "does this on its own, so do this only if you want the plan active without re-opening a case.",
                    "Re-open", "Cancel"))
                return;

            var r = await _api.ReopenPlanAsync(card.PlanId);
            // 409 is shown as the plan not being completed.
            if (!r.Ok)
            {
                FsDialog.Error(owner,
                    r.Status == 409 ? "This plan is not completed" : "Could not re-open the plan",
                    r.Error);
                return;
            }
            await ReloadAsync();
        }

        private async void NewPlan_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the admin check, since the handler can run whatever the button's visibility.
            if (!AppState.IsAdmin) return;
            if (PlanCreateWindow.Open(Window.GetWindow(this)))
                await ReloadAsync();
        }
    }
}
