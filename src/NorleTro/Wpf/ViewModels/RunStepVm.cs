using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.ViewModels;

/// <summary>
/// One step of a run being worked through: the script, the verdict given so
/// far, and the note and screenshot that back it.
///
/// The verdict, its note and its screenshot live on the same item, so a
/// step's answer stays with the step it answers.
/// </summary>
public sealed class RunStepVm : Vm
{
    /// <summary>Where this step sits in the run: 0-based, in script order.</summary>
    public required int Index { get; init; }

    /// <summary>The step number on the card. One-based, for the reader and the report.</summary>
    public string Number => (Index + 1).ToString();

    public string Title { get; init; } = "";
    public string Action { get; init; } = "";
    public string Expected { get; init; } = "";

    private string _verdict = "";

    /// <summary>pass, fail, skip, or empty while no verdict has been given.</summary>
    public string Verdict
    {
        get => _verdict;
        set
        {
            // The derived label, brush and visibility are raised only when Set reports a change.
            if (Set(ref _verdict, value))
            {
                RaiseAll(nameof(VerdictLabel), nameof(VerdictBrush), nameof(VerdictVisibility));
            }
        }
    }

    /// <summary>
    /// Any other value, including an unknown one, shows no label, the same as no verdict.
    /// </summary>
    public string VerdictLabel => Verdict switch
    {
        "pass" => "PASS",
        "fail" => "FAIL",
        "skip" => "SKIP",
        _ => "",
    };

    public Brush VerdictBrush => Palette.ForVerdict(Verdict);

    public Visibility VerdictVisibility =>
        string.IsNullOrEmpty(Verdict) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Unlike the three above, this is not raised when Verdict changes.
    /// </summary>
    public bool HasVerdict => !string.IsNullOrEmpty(Verdict);

    /// <summary>The note being typed for this step.</summary>
    public string Note { get; set; } = "";

    public string Evidence { get; set; } = "";

    /// <summary>The note and file this step's verdict was recorded with.</summary>
    public string SentNote { get; set; } = "";

    public string SentEvidence { get; set; } = "";
}
