/*
 * Defines the string --product option; its help text comes from the localized Resources class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class ProductOption : System.CommandLine.Option<string>
    {
        public ProductOption()
            : base(alias: "--product", description: Resources.ProductOptionDescription)
        {
        }
    }
}
