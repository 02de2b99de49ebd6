/*
 * Default is a null key, which ProductKeyComparer sorts after every named customization key.
 */
namespace ELREVIA.Installer
{
    public static class CustomizationKeys
    {
        public const string Default = null;
    }
}
