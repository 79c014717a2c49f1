/*
 * Fills small AssetTree<string> trees with colon-separated targets and checks what each
 * FindBehaviour returns for a query. The cases cover exact matches before wildcards, the deepest
 * match before the root, level bounds, and collecting everything beneath a query, along with
 * duplicate targets, the level limit and asterisk parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using B = Cyneno.SideloaderMint.Common.Structures.AssetTree<string>.FindBehaviour;
using Tree = Cyneno.SideloaderMint.Common.Structures.AssetTree<string>;

namespace Cyneno.SideloaderMint.Tests;

/// <summary>Each asset is named after its target, and the root's is "root".</summary>
public class AssetTreeTests
{
    /// <summary>
    /// An empty target is the root, with asset "root"; every other asset is its own target text, so
    /// a result names the node it came from.
    /// </summary>
    private static Tree Build(int levels, params string[] targets)
    {
        var tree = new Tree(levels);
        foreach (var target in targets)
            tree.AddAssetToTree(target, target.Length == 0 ? "root" : target);
        return tree;
    }

    /// <summary>
    /// An empty query becomes no segments rather than one empty segment; results are joined with
    /// "|", and no result gives the empty string.
    /// </summary>
    private static string Find(Tree tree, B behaviour, string query) =>
        string.Join("|", tree.Find(behaviour, query.Length == 0 ? [] : query.Split(':')).Select(node => node.Asset));

    /// <summary>
    /// "G:H:I" gives "G": the exact child G has no H below it, so G answers and the deeper "*:H:I"
    /// beside it is never tried; in the same way "A:C" gives "A:*" before "*:C" is reached.
    /// </summary>
    [Theory]
    [InlineData("A:B", "A:B")]
    [InlineData("A:Z", "A:*")]
    [InlineData("A:C", "A:*")]
    [InlineData("D:any:F", "D: :F")]
    [InlineData("G:H:I", "G")]
    public void AnExactChildsSubtreeIsTriedBeforeItsWildcardSibling_WhichMatchesAnything(string query, string expected) =>
        Assert.Equal(expected, Find(Build(3, "A:*", "A:B", "*:C", "D: :F", "G", "*:H:I"), new B.GetMostSpecificThatMatchesQuery(), query));

    [Theory]
    [InlineData("A:B:C", "A:B:C")]
    [InlineData("A:B:X", "A:B")]
    [InlineData("X", "root")]
    public void TheDeepestMatchingAssetWins_AndTheRootIsTheFallback(string query, string expected) =>
        Assert.Equal(expected, Find(Build(3, "", "A", "A:B", "A:B:C"), new B.GetMostSpecificThatMatchesQuery(), query));

    [Theory]
    [InlineData(3, 4, "A:B:C:D", "A:B:C:D")]
    [InlineData(3, 3, "A:B:C:D", "A:B:C")]
    [InlineData(3, 4, "A:B:X", "root")]
    public void SpecificationBoundsAreInclusive_AndExcludeOtherLevels(int min, int max, string query, string expected) =>
        Assert.Equal(expected, Find(Build(4, "", "A:B", "A:B:C", "A:B:C:D"), new B.GetMostSpecificThatMatchesQueryAndSpecifications(min, max), query));

    /// <summary>
    /// "A:B:X" has three segments, so "A:B" at level 2 is too shallow and nothing is returned, not
    /// even the root.
    /// </summary>
    [Theory]
    [InlineData("A:B:M", "A:*:M")]
    [InlineData("A:B:X", "")]
    [InlineData("", "root")]
    public void AtLeastTheSameLevel_RejectsShallowerAssets_WithoutTheRootFallback(string query, string expected) =>
        Assert.Equal(expected, Find(Build(3, "", "A", "A:B", "A:*:M"), new B.GetMostSpecificThatMatchesQueryAndIsAtLeastTheSameLevel(), query));

    [Fact]
    public void CollectMode_ReturnsAllAssetsBeneathTheLastQuerySegment_WithTheFinalSegmentOnlyForFullTargets()
    {
        var tree = Build(4, "p:Wall:Brick", "p:Wall:Brick:_BumpMap", "p:Wall:Brick:*", "p:Wall:*:_Detail", "p:Floor:Brick:_X");
        var collect = new B.GetMostSpecificThatMatchesQueryOrCollectAllWhenReachedLastQuerySegment();

        Assert.Equal([("p:Wall:Brick:_BumpMap", "_BumpMap"), ("p:Wall:Brick:*", null), ("p:Wall:Brick", null)],
            tree.Find(collect, "p", "Wall", "Brick").Select(node => (node.Asset, node.FinalTargetSegment)));
        // For "Stone" only the wildcard child of "Wall" leads on, so just "p:Wall:*:_Detail" is
        // collected and nothing under "Floor" is.
        Assert.Equal([("p:Wall:*:_Detail", "_Detail")], tree.Find(collect, "p", "Wall", "Stone").Select(node => (node.Asset, node.FinalTargetSegment)));
    }

    [Fact]
    public void ASecondAssetOnTheSameTarget_IsReportedAndDropped()
    {
        var conflicts = new List<string>();
        var tree = new Tree(2, conflicts.Add);
        foreach (var (target, asset) in new[] { ("Shot", "first"), ("Shot::", "second"), ("", "root"), (" : ", "root2") })
            tree.AddAssetToTree(target, asset);

        // "Shot::" reaches the node of "Shot" because trailing empty segments are dropped, and " :
        // " reaches the root; each is reported as written, and the first asset stays on its node.
        Assert.Equal(["Shot::", " : "], conflicts);
        Assert.Equal("first", Find(tree, new B.GetMostSpecificThatMatchesQuery(), "Shot"));
        Assert.Equal("root", Find(tree, new B.GetMostSpecificThatMatchesQuery(), "Z"));
    }

    [Fact]
    public void TargetsAndQueriesLongerThanTheMaxLevelsThrow_TrailingEmptySegmentsDoNotCount()
    {
        var tree = Build(2, "A:B::");

        Assert.Throws<ArgumentException>(() => tree.AddAssetToTree("A:B:C", "x"));
        Assert.Throws<ArgumentException>(() => tree.Find(new B.GetMostSpecificThatMatchesQuery(), "A", "B", "C"));
    }

    [Theory]
    [InlineData(true, "B", "star")]
    [InlineData(false, "B", "root")]
    [InlineData(false, "*", "star")]
    public void AnAsteriskIsAWildcardOnlyWhenParsed(bool parse, string second, string expected)
    {
        var tree = Build(2, "");
        // When not parsed, "*" is a literal segment: the query "A:B" finds no child and falls back
        // to the root, while "A:*" matches it exactly.
        tree.AddAssetToTree("A:*", "star", parse);

        Assert.Equal(expected, Find(tree, new B.GetMostSpecificThatMatchesQuery(), "A:" + second));
    }
}
