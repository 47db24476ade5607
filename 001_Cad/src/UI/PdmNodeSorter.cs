/*
 * Orders PDM tree nodes by rank, where projects come before folders, folders before files, and
 * files before nodes with any other Tag. Nodes of the same rank are ordered by name through
 * NameComparer. A single shared instance is exposed and holds no state. It implements the
 * non-generic IComparer that TreeView.TreeViewNodeSorter takes.
 */
using System.Collections;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    /// <summary>
    /// Сортировка дерева PDM: проекты, затем папки, затем файлы, и внутри каждой
    /// из этих групп — сравнение имён через NameComparer.
    /// </summary>
    public sealed class PdmNodeSorter : IComparer
    {
        public static readonly PdmNodeSorter Instance = new PdmNodeSorter();

        private PdmNodeSorter()
        {
        }

        public int Compare(object x, object y)
        {
            TreeNode a = x as TreeNode;
            TreeNode b = y as TreeNode;
            // Arguments that are not TreeNode compare as equal.
            if (a == null || b == null)
            {
                return 0;
            }

            int rankA = Rank(a);
            int rankB = Rank(b);
            if (rankA != rankB)
            {
                // Rank decides first: a folder (1) against a file (2) gives -1 whatever the names
                // are.
                return rankA < rankB ? -1 : 1;
            }

            return NameComparer.Compare(NameOf(a), NameOf(b));
        }

        private static int Rank(TreeNode node)
        {
            if (node.Tag is ProjectDto)
            {
                return 0;
            }

            if (node.Tag is FolderDto)
            {
                return 1;
            }

            if (node.Tag is FileDto)
            {
                return 2;
            }

            // Nodes with any other Tag sort last and are compared by node.Text in NameOf.
            return 3;
        }

        private static string NameOf(TreeNode node)
        {
            if (node.Tag is ProjectDto project)
            {
                return project.Name;
            }

            if (node.Tag is FolderDto folder)
            {
                return folder.Name;
            }

            if (node.Tag is FileDto file)
            {
                return file.Name;
            }

            return node.Text;
        }
    }
}
