namespace So2rControl;

/// <summary>
/// Drives the physical PTT state of a specific radio (by index).
/// </summary>
public interface IRadioPttController
{
    void SetRadioPtt(int radioIdx, bool pttOn);
}
