/*
 * Contract a loadable module exposes: version, description, URL and an optional connection wizard.
 */
namespace talnoza.winShellAPI
{
    public interface IModule
    {
        int Version { get; }
        string Description { get; }
        string URL { get; }
        bool EnabledConnectionWizard { get; }
        bool ShowConnectionWizard();
    }
}
