/*
 * Wraps a mutable list of add-on models as one parameter.
 */
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.ViewModels.Parameters
{
    public class AddOnSelectionParameter
    {
        public List<Models.AddOn> AddOns { get; set; }
    }
}
