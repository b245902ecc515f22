using System;
using System.Collections.Generic;

namespace BrilaLix.Common
{
    /// <summary>
    /// Static registry mapping each image to its parent and each parent to its child count; all
    /// state is shared process-wide and unsynchronized.
    /// </summary>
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
        /// Walks upward while the parent has at most one child; each image passed is unlinked and
        /// returned. Throws KeyNotFoundException if any image reached lacks a recorded parent or
        /// the parent lacks a count.
        /// </summary>
        public static List<string> GetMergeTargetWithDepth(string node, ref int depth, ref string targetNode)
        {
            List<string> list = new List<string>();
            depth = 1;
            targetNode = node;
            string text = parentDict[node];
            string text2 = node;
            // The loop stops at "Data" in any casing, so that image is never unlinked or merged
            // into.
            while (childCountDict[text] <= 1 && !text.Equals("Data", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(text2);
                // Unlinking drops the parent's count, so a later walk sees the chain as already
                // consumed.
                RemoveRelationship(text, text2);
                text2 = text;
                text = parentDict[text];
                depth++;
            }
            targetNode = text2;
            return list;
        }

        private static Dictionary<string, string> parentDict = new Dictionary<string, string>();

        private static Dictionary<string, int> childCountDict = new Dictionary<string, int>();
    }
}
