/*
 * Checks how CodeBehindResolver picks the code item for a markup item in a HostProject whose items
 * are only registered, while just the folders exist on disk under a fresh temporary directory. The
 * tests cover three ways of finding the item: a sibling named after the markup file with a listed
 * extension, a child item of the markup item, and a match found by walking up the folders. They
 * also check that the walk stops at the project root, Views. Each test gets its own fixture, and
 * Dispose deletes the whole tree.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.DesignTools.DesignerContract;
using Microsoft.VisualStudio.DesignTools.XamlDesignerHost.Code;
using Stubs;
using Xunit;

public class CodeBehindResolverTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly HostProject project;

    public CodeBehindResolverTests()
    {
        Directory.CreateDirectory(Path.Combine(this.root, "Views", "Sub"));
        // The root is Views, not the temporary directory, so an item placed directly in the
        // temporary directory lies outside the project.
        this.project = new HostProject(Path.Combine(this.root, "Views"), ".cs");
    }

    public void Dispose() => Directory.Delete(this.root, true);

    /// <summary>
    /// Paths are relative to the temporary directory, and no file is written.
    /// </summary>
    IHostSourceItem Add(string path, IHostSourceItem parent = null) =>
        this.project.AddItem(Path.Combine(this.root, path), parent);

    [Fact]
    public void ResolvesByPathThenChildThenCommonParent()
    {
        var page = this.Add("Views/Page.xaml");
        var pageCode = this.Add("Views/Page.xaml.cs");
        var card = this.Add("Views/Card.xaml");
        // Registered as Card.xaml's child with an upper-case extension, yet expected as
        // Card.xaml's code item.
        var cardCode = this.Add("Views/Card.xaml.g.CS", card);
        var resolver = CodeBehindResolver.CreateDefault(new[] { ".cs" });

        var info = resolver.GetCodeBehindInfo(page);
        Assert.Same(pageCode, info.DeclarationItem);
        Assert.Null(info.ImplementationItem);
        Assert.Same(cardCode, resolver.GetCodeBehindInfo(card).DeclarationItem);
        // Sub holds no code item, so the expected result is Views/Page.xaml.cs, reached from
        // Sub/Page.Desktop.xaml.
        Assert.Same(pageCode, resolver.GetCodeBehindInfo(this.Add("Views/Sub/Page.Desktop.xaml")).DeclarationItem);
        Assert.Null(resolver.GetCodeBehindInfo(this.Add("Views/Lone.xaml")));
    }

    [Fact]
    public void NullExtensionListLeavesOnlyTheHierarchySearch()
    {
        var page = this.Add("Views/Page.xaml");
        this.Add("Views/Page.xaml.cs");
        var card = this.Add("Views/Card.xaml");
        var cardCode = this.Add("Views/Card.xaml.cs", card);
        // With no extension list, Page.xaml.cs, a sibling rather than a child, is not expected to
        // be found.
        var resolver = CodeBehindResolver.CreateDefault(null);

        Assert.Null(resolver.GetCodeBehindInfo(page));
        Assert.Same(cardCode, resolver.GetCodeBehindInfo(card).DeclarationItem);
    }

    [Fact]
    public void ExtensionOrderSetsPriorityAndTheWalkStopsAtTheProjectRoot()
    {
        var page = this.Add("Views/Page.xaml");
        this.Add("Views/Page.xaml.cs");
        var pageVb = this.Add("Views/Page.xaml.vb");
        this.Add("Tile.xaml.cs");

        // Both Page.xaml.cs and Page.xaml.vb exist, and the first listed extension decides which
        // is returned.
        Assert.Same(pageVb, CodeBehindResolver.CreateDefault(new[] { ".vb", ".cs" }).GetCodeBehindInfo(page).DeclarationItem);
        // Tile.xaml.cs lies above the project root, so the upward walk from Views/Sub must end
        // without reaching it.
        Assert.Null(CodeBehindResolver.CreateDefault(new[] { ".cs" }).GetCodeBehindInfo(this.Add("Views/Sub/Tile.Desktop.xaml")));
    }
}
