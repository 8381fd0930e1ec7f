/*
 * Declares two parameterless void callback types used as change notifications.
 */
namespace Agent.Core.Configuration
{
    public delegate void OnExceptionsChanged();

    public delegate void OnSettingsChanged();
}
