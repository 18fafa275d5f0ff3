/*
 * Walks a TreeView's nodes level by level, starting from the roots, and yields each node the
 * predicate accepts. The queue is filled at construction and emptied as enumeration proceeds, so a
 * second pass over the same instance yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
    public class BreadthFirstTreeNodeCollection : IEnumerable<TreeNode>
    {

        private readonly Queue<TreeNode> nodeQueue;
        private readonly Func<TreeNode, bool> nodeAcceptFunction;

        public BreadthFirstTreeNodeCollection(TreeView tree, Func<TreeNode, bool> nodeAcceptFunc)
        {
            this.nodeQueue = new Queue<TreeNode>();
            this.nodeAcceptFunction = nodeAcceptFunc;

            foreach (TreeNode node in tree.Nodes)
            {
                this.nodeQueue.Enqueue(node);
            }
        }

        public IEnumerator<TreeNode> GetEnumerator()
        {
            while (this.nodeQueue.Count > 0)
            {
                var next = this.nodeQueue.Dequeue();
                // Children are queued before the filter runs, so the subtree of a rejected node is
                // still visited.
                foreach (TreeNode node in next.Nodes)
                {
                    this.nodeQueue.Enqueue(node);
                }

                // A null predicate accepts every node.
                if (this.nodeAcceptFunction == null || this.nodeAcceptFunction(next))
                {
                    yield return next;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

    }
}
