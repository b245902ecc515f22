/*
 * Records disk parent links in shared static maps, with a count of children per parent, and walks
 * single-child chains upward to find how far a node can merge. AddRelationship and
 * RemoveRelationship keep both maps in step, and GetMergeTargetWithDepth cuts the links it walks.
 */
using System;
using System.Collections.Generic;

namespace BrilaLix.Common
{
    public static class VirtDiskTree
    {
        public static void AddRelationship(string parent, string child)
        {
            parentDict[child] = parent;
            if (childCountDict.ContainsKey(parent))
            {
                childCountDict[parent]++;
            }
            else
            {
                childCountDict[parent] = 1;
            }
        }

        public static void RemoveRelationship(string parent, string child)
        {
            parentDict.Remove(child);
            if (childCountDict.ContainsKey(parent))
            {
                childCountDict[parent]--;
            }
        }

        /// <summary>
        /// Example: with Data→A→B→C, each with one child, calling on C collects C and B, unlinks
        /// them, and sets depth 3 and targetNode A.
        /// </summary>
        public static List<string> GetMergeTargetWithDepth(string node, ref int depth, ref string targetNode)
        {
            List<string> mergedNodes = new List<string>();
            depth = 1;
            targetNode = node;
            // Throws KeyNotFoundException if the node, or any parent reached, was never added as a
            // child.
            string parent = parentDict[node];
            string child = node;
            // Stops at the first parent that has more than one child, or at the parent "Data" (any
            // letter case).
            while (childCountDict[parent] <= 1 && !parent.Equals("Data", StringComparison.OrdinalIgnoreCase))
            {
                mergedNodes.Add(child);
                RemoveRelationship(parent, child);
                child = parent;
                parent = parentDict[parent];
                depth++;
            }
            targetNode = child;
            return mergedNodes;
        }

        private static Dictionary<string, string> parentDict = new Dictionary<string, string>();

        private static Dictionary<string, int> childCountDict = new Dictionary<string, int>();
    }
}
