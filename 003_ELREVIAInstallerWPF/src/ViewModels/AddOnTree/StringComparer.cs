/*
 * Sorts AddOnTreeNode objects by Name with ordinal, case-sensitive comparison, shared through one
 * lazily created instance.
 */
using System;
using System.Collections;
using ELREVIA.Installer.WPF.Utils.AddOnTree;

namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree;

class StringComparer: IComparer
    {
        private static StringComparer _instance;
        public static StringComparer Instance => _instance ??= new StringComparer();

        private StringComparer() { }
        
        /// <summary>
        /// Ordinal compares UTF-16 code units, so "Zeta" sorts before "alpha" because 'Z' (90) is
        /// below 'a' (97).
        /// </summary>
        public int Compare(object x, object y) => string.Compare((x as AddOnTreeNode).Name, (y as AddOnTreeNode).Name, StringComparison.Ordinal);
        
    }
