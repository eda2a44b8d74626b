namespace JalneTec.UsbUtility.ViewModels;

/// <summary>Runs actions on the UI thread.</summary>
public interface IUiDispatcher
{
    void Post(Action action);
}
