namespace NorleTro.Wpf.Ui;

/// <summary>Puts the verification gate's reasons into words for the admin who ran it.</summary>
public static class VerifyGate
{
    public static string Explain(string reason) => (reason ?? "").ToLowerInvariant() switch
    {
        "incomplete" => "Incomplete — at least one step has no pass, fail or skip verdict.",
        "all_skipped" => "Nothing verified — every step was skipped.",
        "placeholder" => "Placeholder case — the case has no real steps to execute.",
        "stale" => "Stale — the case's steps changed after this run started.",
        "no_evidence" => "No evidence — a P1 or security case whose run carries no artefact.",
        _ => string.IsNullOrWhiteSpace(reason) ? "No reason was given." : reason,
    };
}
