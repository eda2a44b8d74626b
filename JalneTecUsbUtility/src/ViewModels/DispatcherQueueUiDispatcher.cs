using Microsoft.UI.Dispatching;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// Runs actions on the UI thread through the window's <see cref="DispatcherQueue"/>.
/// </summary>
public sealed class DispatcherQueueUiDispatcher : IUiDispatcher
{
    readonly DispatcherQueue queue;

    /// <summary>The window's queue — captured on the UI thread, the polling task is not.</summary>
    public DispatcherQueueUiDispatcher(DispatcherQueue queue) => this.queue = queue;

    /// <inheritdoc />
    public void Post(Action action) => queue.TryEnqueue(() => action());
}
