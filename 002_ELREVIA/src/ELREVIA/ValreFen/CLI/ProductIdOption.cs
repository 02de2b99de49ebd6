/*
 * Defines the string --productId option; its help text comes from the localized Resources class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class ProductIdOption : System.CommandLine.Option<string>
    {
        public ProductIdOption()
            : base(alias: "--productId", description: Resources.ProductIdOptionDescription)
        {
        }
    }
}
