/*
 * Drives the mod through its window the way a player would: each test loads the example world
 * afresh, opens the window with Ctrl+F, types into the search and rate fields, clicks buttons and
 * checks the printed screen text. The controller is reached through a static instance shared by
 * every load, which is why the assembly turns off parallel test runs. The helpers find fields by
 * their position in the UI tree, so they depend on the window's layout order.
 */
using System;
using System.IO;
using System.Linq;
using FactoryManager.Data;
using FactoryManager.UI;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;

namespace FactoryManager.Tests;

public class WindowTests
{
    /// <summary>
    /// Reads the static instance, so it always reflects whichever load ran most recently.
    /// </summary>
    private static FactoryManagerWindow.Controller Controller => FactoryManagerWindow.Controller.Instance;

    /// <summary>
    /// Collects every ButtonIconText in the window, so it matches the product list only while the
    /// plan is empty, as it is in every test that uses it.
    /// </summary>
    private static string[] ListedProducts(FactoryManagerWindow window) =>
        window.All().OfType<ButtonIconText>().Select(b => b.Display).ToArray();

    private static TextField SearchBox(FactoryManagerWindow window) => window.All().OfType<TextField>().First();

    /// <summary>
    /// Takes the second TextField, which is the first plan item's rate field; with several items,
    /// only the first item's rate is read.
    /// </summary>
    private static TextField RateField(FactoryManagerWindow window) =>
        window.All().OfType<TextField>().Skip(1).First();

    [Fact]
    public void ModLoadsWithOnePollerAndSurvivesAFailedInitialize()
    {
        // Loading twice checks that a reload does not add a second keybind poller; the first
        // resolver is kept for the Initialize call below.
        var resolver = Host.Load(Program.CreateWorld());
        Host.Load(Program.CreateWorld());

        Assert.Single(GameObject.All, g => g.Components.OfType<FactoryManagerKeybindPoller>().Any());
        Assert.NotNull(resolver.Resolve<FactoryPlan>());
        Assert.NotNull(Controller);

        // A manifest with a null directory should make Initialize fail without throwing and log
        // the failure tagged with the mod's name. The finally block restores stderr even if
        // Initialize throws.
        var error = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(error);
        try { new FactoryManagerMod(new ModManifest(null)).Initialize(resolver, false); }
        finally { Console.SetError(stderr); }
        Assert.Contains("[FactoryManager]", error.ToString());
    }

    [Fact]
    public void CtrlFTogglesTheWindowAndEscapeClosesIt()
    {
        Host.Load(Program.CreateWorld());
        // F without a Control key does nothing, and either Control key toggles the window.
        Input.RunFrame(KeyCode.F);
        Assert.False(Controller.IsActive);
        Input.RunFrame(KeyCode.LeftControl, KeyCode.F);
        Assert.True(Controller.IsActive);
        Input.RunFrame(KeyCode.RightControl, KeyCode.F);
        Assert.False(Controller.IsActive);

        // Escape closes the window from inside the search box, and a later Ctrl+F must still open
        // it.
        Input.RunFrame(KeyCode.RightControl, KeyCode.F);
        SearchBox(Controller.Window).PressEscape();
        Assert.False(Controller.IsActive);
        Input.RunFrame(KeyCode.LeftControl, KeyCode.F);
        Assert.True(Controller.IsActive);
    }

    [Fact]
    public void ProductListHoldsProducibleNonVirtualProductsSortedByName()
    {
        var world = Program.CreateWorld();
        // Heat has a recipe but is virtual, so it is left out; Coal and Iron Ore are never
        // produced, so they are missing from the list too.
        var heat = new VirtualProductProto("Heat", "Heat");
        world.Add(heat, Host.MadeFrom(heat, world.Get<ProductProto>("Coal")));

        Assert.Equal(new[] { "[Iron]", "[Slag]", "[Steel]" }, ListedProducts(Host.OpenWindow(world)));
    }

    [Fact]
    public void SearchFiltersOnIdOrNameAndSaysWhenNothingMatches()
    {
        var window = Host.OpenWindow();
        var search = SearchBox(window);

        search.Type("slag");
        Assert.Equal(new[] { "[Slag]" }, ListedProducts(window));
        search.Type("STEE");
        Assert.Equal(new[] { "[Steel]" }, ListedProducts(window));
        // A query of only spaces counts as no filter, so all three products show.
        search.Type("   ");
        Assert.Equal(3, ListedProducts(window).Length);
        search.Type("copper");
        Assert.Empty(ListedProducts(window));
        // Find fails through First when no label matches, so this line is itself the assertion.
        window.Find<Label>("No products found");
    }

    [Fact]
    public void SearchFindsAChineseNameByItsPinyinInitials()
    {
        var world = Program.CreateWorld();
        var plate = new ProductProto("SteelPlate", "高级钢板");
        world.Add(plate, Host.MadeFrom(plate, world.Get<ProductProto>("Steel")));
        var window = Host.OpenWindow(world);
        var search = SearchBox(window);

        // Upper- and lower-case initials both match, and so does a part of the initials such as
        // "jg".
        foreach (var query in new[] { "gjgb", "GJGB", "jg" })
        {
            search.Type(query);
            Assert.Equal(new[] { "[高级钢板]" }, ListedProducts(window));
        }
    }

    [Fact]
    public void ClickingAProductAddsItAt60AndAgainAdds60()
    {
        var window = Host.OpenWindow();
        window.Find<ButtonIconText>("[Steel]").Click();

        // Steel at 60/m with a recipe of 2 Iron to 1 Steel needs 120/m Iron, which in turn needs
        // 120/m Iron Ore from the furnaces.
        var screen = window.Print();
        Assert.Contains("{Converter} Oxygen Converter  x6", screen);
        Assert.Contains("[2 Iron] -> [1 Steel] [1 Slag]", screen);
        Assert.Contains("200 kW | 6 workers", screen);
        Assert.Contains("{Iron} [Iron]  120.0/m", screen);
        Assert.Contains("{BlastFurnace} Blast Furnace  x4", screen);
        Assert.Contains("{IronOre} [Iron Ore]  120.0/m", screen);
        Assert.Contains("Raw material (mined/collected)", screen);

        // A second click raises the existing item to 120 rather than adding another item, doubling
        // the converters from 6 to 12.
        window.Find<ButtonIconText>("[Steel]").Click();
        Assert.Equal("<120>", RateField(window).Display);
        Assert.Contains("Oxygen Converter  x12", window.Print());
    }

    [Fact]
    public void TypingARateRecomputesAndBadRatesAreIgnored()
    {
        var window = Host.OpenWindow();
        window.Find<ButtonIconText>("[Steel]").Click();

        RateField(window).Type("90");
        Assert.Contains("Oxygen Converter  x9", window.Print());
        // Empty, non-numeric, zero and negative rates are all ignored, so the rate stays at 90.
        foreach (var text in new[] { "", "abc", "0", "-5" })
        {
            RateField(window).Type(text);
            Assert.Contains("{Steel} [Steel]  90.0/m", window.Print());
        }
    }

    [Fact]
    public void CyclingSwitchesTheRootSourceAndWrapsAround()
    {
        var world = Program.CreateWorld();
        world.Add(Host.MadeFrom(world.Get<ProductProto>("Steel"), world.Get<ProductProto>("Iron"), "SteelMill"));
        var window = Host.OpenWindow(world);
        window.Find<ButtonIconText>("[Steel]").Click();

        // Iron has two sources too, but only the root's rows count and switch the root's.
        Assert.Contains("[ArrowDown] Oxygen Converter [1/2]  x6", window.Print());
        Assert.Contains("{BlastFurnace} Blast Furnace  x4", window.Print());
        // The only ArrowDown button is on the root row; each click moves to the next source, and
        // the second click wraps from 2/2 back to 1/2.
        window.Find<ButtonIcon>("[ArrowDown]").Click();
        Assert.Contains("[ArrowDown] SteelMill [2/2]  x6", window.Print());
        window.Find<ButtonIcon>("[ArrowDown]").Click();
        Assert.Contains("Oxygen Converter [1/2]", window.Print());
    }

    [Fact]
    public void ChainClicksAddTheProductAsItsOwnItem()
    {
        var window = Host.OpenWindow();
        window.Find<ButtonIconText>("[Steel]").Click();

        // The last Iron button is the chain's Iron row, since the first one is in the product
        // list. Clicking it adds Iron at the 120/m the chain needs.
        window.All().OfType<ButtonIconText>().Last(b => b.Display == "[Iron]").Click();
        Assert.Equal(new[] { "<60>", "<120>" }, window.All().OfType<TextField>().Skip(1).Select(f => f.Display));

        window.Find<ButtonIconText>("[2 Iron]").Click();
        Assert.Equal("<120>", RateField(window).Display);
    }

    [Fact]
    public void RemovingTheLastItemBringsBackTheHints()
    {
        var window = Host.OpenWindow();
        window.Find<ButtonIconText>("[Iron]").Click();
        // Closing the only item empties the plan, so both hints come back.
        window.Find<ButtonIcon>("[Close]").Click();

        window.Find<Label>("Click a product on the left to add to plan");
        window.Find<Label>("No items in plan");
    }

    [Fact]
    public void FooterSumsTheItems()
    {
        var window = Host.OpenWindow();
        window.Find<ButtonIconText>("[Iron]").Click();
        window.Find<ButtonIconText>("[Steel]").Click();

        var screen = window.Print();
        // Iron at 60/m needs 2 furnaces, and Steel needs 6 converters plus 4 furnaces, giving 12
        // machines. Iron Ore adds up as 60 + 120 = 180/m. Groups of machines stay per item, so
        // BlastFurnace appears twice.
        Assert.Contains("Machines: 12    Power: 1200 kW    Workers: 60    Maintenance: 12.0/m", screen);
        Assert.Contains("{BlastFurnace} x2  {Converter} x6  {BlastFurnace} x4", screen);
        Assert.Contains("Raw inputs: {IronOre}  180.0/m  {Coal}  90.0/m", screen);
        Assert.Contains("Outputs: {Iron}  60.0/m  {Steel}  60.0/m  {Slag}  60.0/m", screen);
    }

    [Fact]
    public void UiStringsFollowTheGameLanguage()
    {
        var window = Host.OpenWindow(language: "zh-CN");
        window.Find<ButtonIconText>("[Iron]").Click();
        Assert.Contains("== 工厂管理器 ==", window.Print());
        Assert.Contains("机器: 2", window.Print());

        // A language the mod does not handle is expected to fall back to the English strings.
        Assert.Contains("== Factory Manager ==", Host.OpenWindow(language: "fr-FR").Print());
    }
}
