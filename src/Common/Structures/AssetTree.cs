/*
 * Stores assets under colon-separated targets in a tree and finds the most specific asset for a
 * query of segments. AddAssetToTree turns a target into segments, walks or creates one
 * IntermediateNode per segment below the root, and hangs the asset on the last node's single
 * AssetNodeChild slot; an empty segment or * becomes a wildcard node kept apart from the named
 * children. Find walks the same shape depth-first, trying named children before the wildcard and
 * deeper nodes before their own asset, and the FindBehaviour decides which levels may answer. Root
 * is level 0, each intermediate node is one deeper, and an asset node sits one below its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyneno.SideloaderMint.Common.Structures;

public partial class AssetTree<TAsset>
{
    /// <summary>
    /// Deepest allowed intermediate level; targets and queries with more segments are rejected.
    /// </summary>
    private readonly int _maxIntermediateLevels;
    /// <summary>
    /// Called with the target text when a second asset lands on an occupied node.
    /// </summary>
    private readonly Action<string>? _onTargetConflict;
    private readonly RootNode _rootNode;

    public AssetTree(int maxIntermediateLevels, Action<string>? onTargetConflict = null)
    {
        _maxIntermediateLevels = maxIntermediateLevels;
        _onTargetConflict = onTargetConflict;

        _rootNode = new RootNode();
    }

    public void AddAssetToTree(string target, TAsset asset, bool parseAsterisksAsWildcards = true)
    {
        // Trailing empty parts are dropped and inner ones become wildcards: " A : : " gives [A],
        // ":B" gives [null, B], and an empty target gives no segments, placing the asset on the
        // root.
        var segments = target.Split(':')
            .Select(part => part.Trim())
            .Select(part => part.Length == 0 ? null : part)
            .Reverse()
            .SkipWhile(part => part is null)
            .Reverse()
            .ToArray();

        // if parameter set: convert asterisk as wildcard
        if (parseAsterisksAsWildcards)
        {
            // This runs after trailing nulls are trimmed, so "A:*" keeps its wildcard and gives
            // [A, null], a node distinct from the one "A" reaches.
            segments = segments
                .Select(part => part == "*" ? null : part)
                .ToArray();
        }

        if (segments.Length > _maxIntermediateLevels)
        {
            throw new ArgumentException(
                $"Can't add asset to AssetTree because target '{target}' consists " +
                $"of more than {_maxIntermediateLevels} segments.");
        }

        TraversableNode parentNode = _rootNode;
        foreach (var segment in segments)
        {
            IntermediateNode currentIntermediateNode;

            // Wildcards live in the single IntermediateWildcardChild slot, so all wildcard targets
            // at one level share a node.
            if (segment is null)
            {
                // Wildcard
                if (parentNode.IntermediateWildcardChild is null)
                {
                    // If no node exists for this segment, create a new one
                    currentIntermediateNode = new IntermediateNode(parentNode.Level + 1, null);
                    parentNode.IntermediateWildcardChild = currentIntermediateNode;
                }
                else
                {
                    currentIntermediateNode = parentNode.IntermediateWildcardChild;
                }
            }
            else
            {
                var childNode = parentNode.IntermediateChildren.GetValueOrNull(segment);
                if (childNode is null)
                {
                    // If no node exists for this segment, create a new one
                    currentIntermediateNode = new IntermediateNode(parentNode.Level + 1, segment);
                    parentNode.IntermediateChildren.Add(segment, currentIntermediateNode);
                }
                else
                {
                    currentIntermediateNode = childNode;
                }
            }

            parentNode = currentIntermediateNode;
        }

        // The first asset added for a target wins; later ones only trigger the callback and are
        // discarded.
        if (parentNode.AssetNodeChild is not null)
        {
            _onTargetConflict?.Invoke(target);
        }
        else
        {
            // Set only when the target fills every level: with max 2, "A:B" records B while "A"
            // records null, and a wildcard final segment also records null.
            var lastSegment = segments.Length == _maxIntermediateLevels && _maxIntermediateLevels > 0
                ? segments[_maxIntermediateLevels - 1]
                : null;

            var assetNode = new AssetNode(parentNode.Level + 1, asset, lastSegment);
            parentNode.AssetNodeChild = assetNode;
        }
    }

    /// <summary>
    /// Query segments are matched by level, query[0] against level 1 nodes and so on.
    /// </summary>
    public AssetNode[] Find(FindBehaviour behaviour, params string[] segmentedQuery)
    {
        if (segmentedQuery.Length > _maxIntermediateLevels)
        {
            throw new ArgumentException($"Segmented query is longer than max intermediate levels");
        }

        var result = TraverseTreeAndGetNodes(_rootNode, segmentedQuery, behaviour);

        if (result.Length > 0)
        {
            return result;
        }

        // For this behaviour a non-empty query never falls back to the root asset; other
        // behaviours, or an empty query, return the asset added with an empty target, if there is
        // one.
        if (behaviour is FindBehaviour.GetMostSpecificThatMatchesQueryAndIsAtLeastTheSameLevel &&
            segmentedQuery.Length > 0)
        {
            return [];
        }

        return _rootNode.AssetNodeChild is not null
            ? [_rootNode.AssetNodeChild]
            : [];
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder()
            .Append($"AssetTree(maxIntermediateLevels: {_maxIntermediateLevels})")
            .Append($"\n{_rootNode}");

        return stringBuilder.ToString();
    }

    private static AssetNode[] TraverseTreeAndGetNodes(
        TraversableNode nodeToSearch,
        string[] query,
        FindBehaviour behaviour
    )
    {
        // Named children are keyed by segment, so at most one can match a given query segment; the
        // order that matters is named before wildcard.
        foreach (var childNode in nodeToSearch.IntermediateChildren.Values)
        {
            var result = TraverseTreeAndGetNodes(childNode, query, behaviour);

            if (result.Length > 0)
            {
                return result;
            }
        }

        // Search wildcard nodes as last, as they'll match against anything
        if (nodeToSearch.IntermediateWildcardChild is not null)
        {
            var result = TraverseTreeAndGetNodes(nodeToSearch.IntermediateWildcardChild, query, behaviour);

            if (result.Length > 0)
            {
                return result;
            }
        }

        return [];
    }

    /// <summary>
    /// Matches this node against query[Level - 1]. Past the query's end the segment is null, so
    /// only wildcard nodes match there, and the walk goes deeper than the query only through
    /// wildcards.
    /// </summary>
    private static AssetNode[] TraverseTreeAndGetNodes(
        IntermediateNode nodeToSearch,
        string[] query,
        FindBehaviour behaviour
    )
    {
        // Node is considered a wildcard if it's null
        var querySegment = nodeToSearch.Level <= query.Length ? query[nodeToSearch.Level - 1] : null;

        // Verify that node (or wildcard) matches query segment
        if (nodeToSearch.TargetSegment is not null && nodeToSearch.TargetSegment != querySegment)
        {
            return [];
        }

        // Once the node sits at or beyond the query's last segment, every asset below it, and its
        // own, is returned; with an empty query this starts at level 1, where only a wildcard node
        // matches.
        if (
            behaviour is FindBehaviour.GetMostSpecificThatMatchesQueryOrCollectAllWhenReachedLastQuerySegment &&
            nodeToSearch.Level >= query.Length
        )
        {
            var collectedAssetNodes = new List<AssetNode>();
            CollectAssetNodesFromChildrenRecursively(nodeToSearch, collectedAssetNodes);

            return collectedAssetNodes.ToArray();
        }

        // Children are searched before this node's own asset, so a deeper match wins: with assets
        // on "A" and "A:B", query [A, B] returns the A:B asset, and query [A] returns the A asset
        // because B lies past the query and mismatches.
        var intermediateResult = TraverseTreeAndGetNodes((TraversableNode)nodeToSearch, query, behaviour);

        if (intermediateResult.Length > 0)
        {
            return intermediateResult;
        }

        if (behaviour is FindBehaviour.GetMostSpecificThatMatchesQueryAndSpecifications specifications)
        {
            // The range is compared with this intermediate node's Level, which is one less than
            // the Level of its AssetNode.
            if (nodeToSearch.Level < specifications.MinLevel || nodeToSearch.Level > specifications.MaxLevel)
            {
                return [];
            }
        }

        // Rejects nodes shallower than the query: for a two-segment query, the level 1 node's
        // asset is skipped, and only level 2 or deeper can answer.
        if (behaviour is FindBehaviour.GetMostSpecificThatMatchesQueryAndIsAtLeastTheSameLevel &&  nodeToSearch.Level <= query.Length - 1)
        {
            return [];
        }

        return nodeToSearch.AssetNodeChild is not null
            ? [nodeToSearch.AssetNodeChild]
            : [];
    }

    /// <summary>
    /// Post-order walk: named children, then the wildcard, then the node's own asset, so deeper
    /// assets come before shallower ones in the list.
    /// </summary>
    internal static void CollectAssetNodesFromChildrenRecursively(
        TraversableNode currentNode,
        List<AssetNode> collectedAssetNodes
    )
    {
        foreach (var child in currentNode.IntermediateChildren.Values)
        {
            CollectAssetNodesFromChildrenRecursively(child, collectedAssetNodes);
        }

        if (currentNode.IntermediateWildcardChild is not null)
        {
            CollectAssetNodesFromChildrenRecursively(currentNode.IntermediateWildcardChild, collectedAssetNodes);
        }

        if (currentNode.AssetNodeChild is not null)
        {
            collectedAssetNodes.Add(currentNode.AssetNodeChild);
        }
    }

    /// <summary>
    /// Behaviour on how assets are retrieved out of tree.
    /// </summary>
    public abstract class FindBehaviour
    {
        /// <summary>
        /// This behaviour traverses the tree and gets the first found AssetNode that match the query, starting
        /// at the bottom most level. If the last query segment is reached, all Assets as collected and returned.
        /// </summary>
        public sealed class GetMostSpecificThatMatchesQueryOrCollectAllWhenReachedLastQuerySegment : FindBehaviour
        {
        }

        /// <summary>
        /// This behaviour traverses the tree and gets the first found AssetNode that match the query, starting
        /// at the bottom most level.
        /// </summary>
        public sealed class GetMostSpecificThatMatchesQuery : FindBehaviour
        {
        }

        /// <summary>
        /// This behaviour traverses the tree and gets the first found AssetNode that match the query, starting
        /// at the bottom most level and stops when reaching a level that is less specific than query,
        /// even if there are no nodes found.
        /// E.g. For `ignoreBreach` query, it will not match any `AfterMagEject` assets.
        /// </summary>
        public sealed class GetMostSpecificThatMatchesQueryAndIsAtLeastTheSameLevel : FindBehaviour
        {
        }

        /// <summary>
        /// This behaviour traverses the tree and gets the first found AssetNode that match the query and
        /// is at the right level, starting at the bottom most level.
        /// </summary>
        public sealed class GetMostSpecificThatMatchesQueryAndSpecifications : FindBehaviour
        {
            /// <summary>
            /// Both bounds are inclusive and apply to the Level of the intermediate node holding
            /// the asset.
            /// </summary>
            public GetMostSpecificThatMatchesQueryAndSpecifications(int minLevel, int maxLevel)
            {
                MinLevel = minLevel;
                MaxLevel = maxLevel;
            }

            public int MinLevel { get; }

            public int MaxLevel { get; }
        }
    }

    public interface INode
    {
        int Level { get; }
    }

    /// <summary>
    /// Base for the root and intermediate nodes: named children by segment, at most one wildcard
    /// child and at most one asset.
    /// </summary>
    public abstract class TraversableNode : INode
    {
        public Dictionary<string, IntermediateNode> IntermediateChildren { get; } = new();

        public IntermediateNode? IntermediateWildcardChild;
        public AssetNode? AssetNodeChild;

        /// <summary>
        /// Builds a new list on every read, ordered named children, wildcard, then asset, which is
        /// also the order ToString prints them.
        /// </summary>
        public List<INode> Children
        {
            get
            {
                var result = new List<INode>();

                result.AddRange(IntermediateChildren.Values.Cast<INode>());

                if (IntermediateWildcardChild is not null)
                {
                    result.Add(IntermediateWildcardChild);
                }

                if (AssetNodeChild is not null)
                {
                    result.Add(AssetNodeChild);
                }

                return result;
            }
        }

        public abstract int Level { get; }

        protected abstract string ReadableName { get; }

        protected abstract string[] ReadableProperties { get; }

        public override string ToString()
        {
            var properties = StringUtils.FormatTypeProperties(ReadableName, ReadableProperties);

            // The indent grows by two spaces per level; the root prints two spaces where other
            // nodes print the branch mark.
            var stringBuilder = new StringBuilder()
                .Append(' ', Level * 2 + 2)
                .Append(Level == 0 ? "  " : "└─")
                .Append(properties);

            foreach (var child in Children)
            {
                stringBuilder.Append($"\n{child}");
            }

            return stringBuilder.ToString();
        }
    }

    public sealed class RootNode : TraversableNode
    {
        public override int Level => 0;

        protected override string ReadableName => nameof(RootNode);

        protected override string[] ReadableProperties => [$"{nameof(Level)}: {Level}"];
    }

    public sealed class IntermediateNode : TraversableNode
    {
        public IntermediateNode(int level, string? targetSegment)
        {
            Level = level;
            TargetSegment = targetSegment;
        }

        public override int Level { get; }

        /// <summary>
        /// Null marks a wildcard node, which matches any query segment and prints as *.
        /// </summary>
        public string? TargetSegment { get; }

        protected override string ReadableName => nameof(IntermediateNode);

        protected override string[] ReadableProperties => [
            $"{nameof(Level)}: {Level}",
            $"{nameof(TargetSegment)}: {TargetSegment ?? "*"}",
        ];
    }

    public sealed class AssetNode : INode
    {
        public AssetNode(int level, TAsset asset, string finalTargetSegment)
        {
            Level = level;
            Asset = asset;
            FinalTargetSegment = finalTargetSegment;
        }

        public int Level { get; }

        public TAsset Asset { get; }

        /// <summary>
        /// Null unless the target filled every level, as set in AddAssetToTree.
        /// </summary>
        public string FinalTargetSegment { get; }

        public override string ToString()
        {
            var properties = StringUtils.FormatTypeProperties(
                nameof(AssetNode),
                $"{nameof(Level)}: {Level}",
                $"{nameof(Asset)}: {Asset}",
                $"{nameof(FinalTargetSegment)}: {FinalTargetSegment ?? "null"}"
            );

            return new StringBuilder()
                .Append(' ', Level * 2 + 2)
                .Append("└─")
                .Append(properties)
                .ToString();
        }
    }
}
