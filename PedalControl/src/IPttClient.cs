namespace PedalControl
{
    /// <summary>
    /// Keys one radio's PTT through its server (rigctld or the ESP32 PTT server).
    /// </summary>
    public interface IPttClient : IAsyncDisposable
    {
        bool IsConnected { get; }

        /// <summary>Connected or not, with a message for the operator.</summary>
        event Action<bool, string>? ConnectionChanged;

        /// <summary>Connects in the background; does nothing for a radio that is not enabled.</summary>
        void Start();

        /// <summary>Queues the newest PTT state without blocking.</summary>
        void SetPtt(bool pttOn);
    }
}
