using GeneralServices;

namespace Autobench;

/// <summary>
/// View model of the camera history page.
/// </summary>
public class CameraHistoryViewModel : NotifiableBase
{
    private bool _canRefresh;

    /// <summary>
    /// True while the page is shown (CameraHistoryPage sets it as its visibility changes).
    /// </summary>
    public bool CanRefresh
    {
        get => _canRefresh;
        set => SetAndNotify(ref _canRefresh, value);
    }
}
