/*
 * Holds the one product type constant, the string ELREVIA.
 */
namespace ELREVIA.Installer
{
    public static class ProductTypes
    {
        public const string Elrevia = "ELREVIA";
    }
}
