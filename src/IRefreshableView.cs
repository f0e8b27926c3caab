namespace NorleTro.Wpf.Views;

/// <summary>
/// A section the main window reloads on every visit and on Refresh. It sits beside the views,
/// since some of them reach the Ui helpers only by qualified name.
/// </summary>
public interface IRefreshableView
{
    Task LoadAsync();
}
