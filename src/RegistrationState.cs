/*
 * Snapshot of registration and default-handler status that decides the next registration step.
 */
namespace BrowserInterceptor;

internal readonly record struct RegistrationState(
    bool IsRegistered,
    bool IsDefaultForHttp,
    bool IsDefaultForHttps,
    InstallationScope Scope)
{
    internal bool IsDefaultForWebLinks => IsDefaultForHttp && IsDefaultForHttps;

    /// <summary>
    /// Not registered gives Register; default for both web schemes gives DefaultAppSettings;
    /// otherwise ChooseAsDefault.
    /// </summary>
    internal RegistrationAction Action => !IsRegistered
        ? RegistrationAction.Register
        : IsDefaultForWebLinks
            ? RegistrationAction.DefaultAppSettings
            : RegistrationAction.ChooseAsDefault;
}
