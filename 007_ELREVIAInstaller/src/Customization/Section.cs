/*
 * Two section name constants, App and Services, each equal to its own identifier via nameof.
 */
namespace ELREVIA.Installer.Customization
{
public static class Section
{
    public const string App = nameof(App);

    public const string Services = nameof(Services);
}
}
