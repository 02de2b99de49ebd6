/*
 * Exposes the top level of a tree of ITreeViewItem nodes; each node nests further items through
 * its Children list.
 */
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.Interfaces.AddOnTree
{
    public interface ITreeViewData
    {
        public List<ITreeViewItem> Nodes { get; }
    }
}
