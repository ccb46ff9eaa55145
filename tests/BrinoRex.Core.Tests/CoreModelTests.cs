/*
 * Checks three separate parts of the core library. These are stepping through a list with
 * KbookNavigationContext, the built-in icon catalogs and the way IconProviderRegistry normalizes
 * and replaces manifests, and the language fallback of MultilingualSampleText. Each test builds
 * its own objects, so no state passes between tests.
 */
using BrinoRex.Core.Icons;
using BrinoRex.Core.Services;

namespace BrinoRex.Core.Tests;

public class CoreModelTests
{
    [Fact]
    public void KbookNavigationContext_steps_within_the_list_and_stops_at_its_ends()
    {
        var context = new KbookNavigationContext();
        Assert.False(context.HasContext);
        // GetNext and GetPrev step from the item passed in, not from the index given here. Next of
        // "a" and previous of "c" are both "b", and past either end or for an unknown item they
        // give null.
        context.SetList(["a", "b", "c"], 1);

        Assert.True(context.HasContext);
        Assert.Equal("b", context.GetNext("a"));
        Assert.Equal("b", context.GetPrev("c"));
        Assert.Null(context.GetNext("c"));
        Assert.Null(context.GetPrev("a"));
        Assert.Null(context.GetNext("unknown"));
        Assert.Null(context.GetPrev("unknown"));
        Assert.True(context.Contains("b"));
        Assert.False(context.Contains(" "));
    }

    [Fact]
    public void IconProviderRegistry_holds_the_built_in_providers_with_their_catalogs()
    {
        var registry = new IconProviderRegistry();

        Assert.Equal(["Bootstrap Icons", "Font Awesome", "Lucide"], registry.Providers.Select(provider => provider.DisplayName));
        // Lookup finds Font Awesome from " FontAwesome ", despite the surrounding spaces and
        // different casing.
        Assert.True(registry.TryGetProvider(" FontAwesome ", out var fontAwesome));
        Assert.Equal("regular", fontAwesome!.DefaultStyleId);
        // Every alias of every built-in points at an icon of its own catalog.
        foreach (var provider in registry.Providers)
            Assert.All(provider.Aliases.Values, name => Assert.True(provider.Icons.ContainsKey(name!), $"{provider.Id}: {name}"));
        // With registerBuiltIns false the registry starts empty.
        Assert.Empty(new IconProviderRegistry(registerBuiltIns: false).Providers);
    }

    [Fact]
    public void IconProviderRegistry_normalizes_manifests_and_replaces_by_id()
    {
        var registry = new IconProviderRegistry();
        // Id " LUCIDE " normalizes to the built-in lucide id, so this replaces that entry and the
        // count stays at three.
        registry.Register(new SxIconProviderManifest
        {
            Id = " LUCIDE ",
            DisplayName = "  ",
            Styles = [new() { Id = "Solid", CssClass = "first" }, new() { Id = "regular" }, new() { Id = "solid ", CssClass = " last ", FallbackStyleIds = [" Solid", "solid", ""] }],
            Icons = new Dictionary<string, SxIconDefinition> { ["x"] = new() { Name = " Star ", StyleIds = ["Solid", " solid", ""] } },
        });

        Assert.Equal(3, registry.Providers.Count);
        Assert.True(registry.TryGetProvider("lucide", out var manifest));
        Assert.Equal("lucide", manifest!.Id);
        // A blank DisplayName falls back to the id, and style ids are trimmed and lowercased. The
        // two styles that become "solid" merge into the first position but take the later entry's
        // CssClass, trimmed to "last". Fallback ids collapse to one "solid" with the blank
        // dropped, and the first style becomes the default. The icon is keyed by its normalized
        // Name "star", not by the dictionary key "x".
        Assert.Equal("lucide", manifest.DisplayName);
        Assert.Equal(["solid", "regular"], manifest.Styles.Select(style => style.Id));
        Assert.Equal("last", manifest.Styles[0].CssClass);
        Assert.Equal(["solid"], manifest.Styles[0].FallbackStyleIds);
        Assert.Equal("solid", manifest.DefaultStyleId);
        Assert.Equal(["solid"], manifest.Icons["star"].StyleIds);
    }

    [Fact]
    public void IconProviderRegistry_refuses_blank_ids_and_keeps_the_existing_entry()
    {
        var registry = new IconProviderRegistry();

        // A blank provider id and a blank style id both throw. The second leaves the built-in
        // bootstrap entry in place.
        Assert.ThrowsAny<ArgumentException>(() => registry.Register(new SxIconProviderManifest { Id = "  " }));
        Assert.ThrowsAny<ArgumentException>(() => registry.Register(new SxIconProviderManifest { Id = "bootstrap", DisplayName = "Broken", Styles = [new() { Id = " " }] }));
        Assert.True(registry.TryGetProvider("bootstrap", out var bootstrap));
        Assert.Equal("Bootstrap Icons", bootstrap!.DisplayName);
        Assert.False(registry.TryGetProvider(null!, out _));
    }

    [Fact]
    public void MultilingualSampleText_prefers_the_exact_tag_then_the_base_code_then_English()
    {
        // "zh-HK" has its own text, and "pt_BR" uses the base code pt even with an underscore. An
        // unknown "xx-YY" and a blank tag give English, and an omitted name leaves an empty gap in
        // the sentence.
        Assert.Equal("你好，我係Ann。這是中文語音合成嘅一個例子。", MultilingualSampleText.GetSampleText("zh-HK", "Ann"));
        Assert.Equal("Olá, eu sou Ann. Este é um exemplo de síntese de voz em português.", MultilingualSampleText.GetSampleText("pt_BR", "Ann"));
        Assert.Equal("Hello, This is Ann. This is an example of speech synthesis in English.", MultilingualSampleText.GetSampleText("xx-YY", "Ann"));
        Assert.StartsWith("Hello, This is .", MultilingualSampleText.GetSampleText(" "));
    }
}
