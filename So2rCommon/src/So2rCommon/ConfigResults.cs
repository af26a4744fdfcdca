/*
 * Immutable results; a null message means none, and Success is one shared instance.
 */
namespace So2rCommon
{
    public sealed record ConfigLoadResult(AppConfig Config, string? WarningMessage);

    public sealed record ConfigSaveResult(bool Succeeded, string? ErrorMessage)
    {
        public static ConfigSaveResult Success { get; } = new ConfigSaveResult(true, null);
    }
}
