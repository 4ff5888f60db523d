/*
 * Checks the mod's data services against the example world from Program.CreateWorld. A test may
 * first add protos to that world, then loads the mod on it through Host, resolves a service and
 * asserts figures that follow from the recipes' quantities and ticks and the machines' power,
 * workers, maintenance and costs. The expected rates rest on 10 ticks a second, as the 60-tick
 * converter's 6.0-second cycle shows.
 */
using System.Linq;
using FactoryManager.Data;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Xunit;

namespace FactoryManager.Tests;

public class DataTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own world and
    /// the protos one test adds never reach another.
    /// </summary>
    private readonly ProtosDb _world = Program.CreateWorld();
    private ProductProto Product(string id) => _world.Get<ProductProto>(id);
    private MachineProto Machine(string id) => _world.Get<MachineProto>(id);
    /// <summary>
    /// Loads the mod afresh on every call, so two calls give services from separate resolvers; a
    /// test whose services must share state resolves them all from one Host.Load result, as the
    /// plan test does.
    /// </summary>
    private T Resolve<T>() => Host.Load(_world).Resolve<T>();

    [Fact]
    public void ChainGivesMachinesInputRatesRawLeavesAndTotals()
    {
        // Steel at 60 a minute: a converter makes 1 steel per 6 s cycle, 10 a minute, so 6
        // converters, which take 2 iron a cycle, 6 × 20 = 120 iron a minute. A blast furnace makes
        // 2 iron per 4 s, 30 a minute, so 4 furnaces, eating 4 × 30 = 120 ore and 4 × 15 = 60
        // coal.
        var result = Resolve<ChainCalculator>().Calculate(Product("Steel"), 60);

        var converters = Assert.Single(result.Root.ProductionMethods);
        Assert.Equal(6, converters.MachineCount);
        var iron = Assert.Single(result.Root.Children);
        Assert.Equal(120, iron.TargetRatePerMinute);
        // Index 0 is the blast furnace, the first machine that makes iron in the world's order.
        Assert.Equal(4, iron.ProductionMethods[0].MachineCount);
        Assert.Equal(new[] { 120.0, 60.0 }, iron.Children.Select(c => c.TargetRatePerMinute));
        // No machine makes ore or coal, so they end the chain as raw leaves with no methods.
        Assert.All(iron.Children, c => Assert.Empty(c.ProductionMethods));

        var summary = result.Summary;
        // The arc furnace adds nothing to the totals: machines are 6 + 4 = 10, power 6 × 200 + 4 ×
        // 0 = 1200 with no 500 from it, workers 6 × 6 + 4 × 4 = 52, maintenance 6 × 2 = 12.
        Assert.Equal(10, summary.TotalMachines);
        Assert.Equal(4, summary.MachineCounts[Machine("BlastFurnace")]);
        Assert.Equal(1200, summary.TotalPowerPerTick.Value);
        Assert.Equal(52, summary.TotalWorkers);
        Assert.Equal(12f, summary.TotalMaintenancePerMonth);
        Assert.Equal(120, summary.TotalInputs[Product("IronOre")]);
        Assert.Equal(60, summary.TotalInputs[Product("Coal")]);
        Assert.Equal(60, summary.TotalOutputs[Product("Steel")]);
        // One slag per steel makes slag equal steel at 60; iron, both made and used inside the
        // chain, shows as 120 intermediate.
        Assert.Equal(60, summary.TotalOutputs[Product("Slag")]);
        Assert.Equal(120, summary.NetIntermediate[Product("Iron")]);
    }

    [Fact]
    public void ChainStopsAtCyclesAndAtMaxDepth()
    {
        // P0 is made from P1, P1 from P2 and so on to P11; A and B are made from each other.
        var p = Enumerable.Range(0, 12).Select(i => new ProductProto("P" + i, "P" + i)).ToArray();
        var a = new ProductProto("A", "A");
        var b = new ProductProto("B", "B");
        _world.Add(p);
        // MadeFrom takes the output first, so these two machines make A from B and B from A, a
        // cycle.
        _world.Add(a, b, Host.MadeFrom(a, b), Host.MadeFrom(b, a));
        for (int i = 0; i < 11; i++)
            _world.Add(Host.MadeFrom(p[i], p[i + 1]));
        // Resolved after every proto has been added to the world.
        var calculator = Resolve<ChainCalculator>();

        // From P0 the test walks exactly ten single-child levels to P10; P10 has a machine making
        // it from P11 yet shows no methods, so expansion stops at that depth.
        var node = calculator.Calculate(p[0], 10).Root;
        for (int depth = 0; depth < 10; depth++)
            node = Assert.Single(node.Children);
        Assert.Equal(p[10], node.Product);
        Assert.Empty(node.ProductionMethods);

        // From A, B is expanded with its method, but A under B, already on the path, gets no
        // methods, which ends the cycle.
        var bNode = Assert.Single(calculator.Calculate(a, 10).Root.Children);
        Assert.NotEmpty(bNode.ProductionMethods);
        Assert.Empty(Assert.Single(bNode.Children).ProductionMethods);
    }

    [Fact]
    public void PlanMergesTheSameMachineAndRecipeAndTotalsIt()
    {
        var resolver = Host.Load(_world);
        var plan = resolver.Resolve<FactoryPlan>();
        var data = resolver.Resolve<FactoryDataService>();
        var (converter, furnace) = (Machine("Converter"), Machine("BlastFurnace"));
        var steelMaking = data.GetEntry(converter).RecipeEntries[0];
        var smelting = data.GetEntry(furnace).RecipeEntries[0];

        // The plain Add must add one, since 2 plus it gives 3, and the furnace Add with count 0
        // must add no item, since a single merged converter line remains.
        plan.Add(converter, steelMaking, 2);
        plan.Add(converter, steelMaking);
        plan.Add(furnace, smelting, 0);
        Assert.Equal(3, Assert.Single(plan.Items).Count);

        plan.Add(furnace, smelting, 2);
        // Three converters and two furnaces: power 3 × 200 + 2 × 0 = 600 a tick, 6000 a second at
        // 10 ticks a second; workers 3 × 6 + 2 × 4 = 26; maintenance 3 × 2 = 6; construction steel
        // 2 × 20 = 40.
        var s = plan.Summary;
        Assert.Equal(5, s.TotalMachines);
        Assert.Equal(600, s.TotalPowerPerTick.Value);
        Assert.Equal(6000, s.TotalPowerPerSecond);
        Assert.Equal(26, s.TotalWorkers);
        Assert.Equal(6f, s.TotalMaintenancePerMonth);
        Assert.Equal(40, s.ConstructionCosts[Product("Steel")]);
        // Each converter takes 20 iron a minute (2 per 6 s), 3 × 20 = 60, and the two furnaces
        // make 2 × 30 = 60, so iron balances; slag is 3 × 10 = 30.
        Assert.Equal(60, s.InputRates[Product("Iron")]);
        Assert.Equal(60, s.OutputRates[Product("Iron")]);
        Assert.Equal(30, s.OutputRates[Product("Slag")]);
        // 50 steel a minute at 10 per converter gives 5 machines.
        Assert.Equal(5, plan.CalculateMachinesNeeded(steelMaking, 50));

        // SetCount takes an item index; count 0 removes the converter line, which leaves the
        // furnace at index 0 for the next call.
        plan.SetCount(0, 0);
        Assert.Same(furnace, Assert.Single(plan.Items).Machine);
        plan.SetCount(0, 4);
        Assert.Equal(4, plan.Summary.TotalMachines);
        // Remove finds the line by machine and recipe, not by index.
        plan.Remove(furnace, smelting);
        Assert.Empty(plan.Items);
        plan.Add(converter, steelMaking);
        // Clear empties the plan and its summary drops to zero machines.
        plan.Clear();
        Assert.Empty(plan.Items);
        Assert.Equal(0, plan.Summary.TotalMachines);
    }

    [Fact]
    public void CatalogKeepsBuildableMachinesWithTheirRecipeRates()
    {
        // Two machines that must stay out of the catalog: one the player cannot build, and one
        // with no recipe binding.
        var locked = Host.MadeFrom(Product("Iron"), Product("IronOre"));
        locked.CannotBeBuiltByPlayer = true;
        _world.Add(locked, new MachineProto("Idle", "Idle"));
        var data = Resolve<FactoryDataService>();

        // The three buildable machines keep the world's order.
        Assert.Equal(new[] { "BlastFurnace", "ArcFurnace", "Converter" }, data.AllMachines.Select(m => m.Id.Value));
        Assert.Equal(3, Assert.Single(data.Categories).Value.Machines.Count);
        Assert.Null(data.GetEntry(locked));
        var entry = data.GetEntry(Machine("Converter"));
        Assert.Equal((6, 200), (entry.Workers, entry.PowerPerTick.Value));
        var recipe = Assert.Single(entry.RecipeEntries);
        // 60 ticks is 6.0 s a cycle, and 1 steel a cycle gives 60 / 6 = 10 a minute.
        Assert.Equal((60, 6.0), (recipe.DurationTicks, recipe.SecondsPerCycle));
        Assert.Equal(10, recipe.RatePerMinute(recipe.Outputs[0].Quantity));
        Assert.Equal(("Iron", 2), (recipe.Inputs[0].Product.Id.Value, recipe.Inputs[0].Quantity));
        // Outputs keep the recipe's order: steel, then slag.
        Assert.Equal(new[] { "Steel", "Slag" }, recipe.Outputs.Select(o => o.Product.Id.Value));
    }

    [Fact]
    public void EachMachineTakesTheFirstMatchingCategory()
    {
        // Each call makes new product protos, so Mixer and Bakery get two distinct Wheat protos
        // with the same id; only the machines are added to the world, not these products.
        MachineProto Make(string id, string input, string output) =>
            Host.MadeFrom(new ProductProto(output, output), new ProductProto(input, input), id);
        _world.Add(
            Make("Smelter", "CopperOre", "MoltenCopper"),
            Make("Mixer", "Wheat", "Fuel"),
            Make("Bakery", "Wheat", "Flour"),
            Make("CoalGenerator", "Coal", "Heat"),
            Make("SteamTurbine", "Pressure", "Torque"),
            Make("Workshop", "Parts", "Tools"));
        // ToDictionary throws on a repeated key, so this also checks that no machine is listed in
        // two categories.
        var categories = Resolve<FactoryDataService>().Categories.Values
            .SelectMany(c => c.Machines.Select(m => (m.Id.Value, c.Name))).ToDictionary(x => x.Item1, x => x.Item2);

        // Mixer and Bakery both take Wheat yet are expected in different categories, Chemistry and
        // Food, so a shared input alone does not decide the category.
        Assert.Equal("Metalworking", categories["Smelter"]);
        Assert.Equal("Chemistry", categories["Mixer"]);
        Assert.Equal("Food", categories["Bakery"]);
        Assert.Equal("Mining", categories["CoalGenerator"]);
        Assert.Equal("Power", categories["SteamTurbine"]);
        Assert.Equal("General", categories["Workshop"]);
    }

    [Fact]
    public void LookupsListSourcesAndConsumersWithoutHiddenLines()
    {
        var water = new ProductProto("Water", "Water");
        // Program.Recipe takes the inputs first, then the outputs.
        var quenching = Program.Recipe("Quenching", new[] { (Product("Iron"), 1) }, (Product("Steel"), 1));
        // The water input and the slag output are marked hideInUi, and the lookups below must
        // leave both out.
        quenching.AllUserVisibleInputs.Add(new ProductQuantity(water, 1, hideInUi: true));
        quenching.AllUserVisibleOutputs.Add(new ProductQuantity(Product("Slag"), 1, hideInUi: true));
        _world.Add(water, Program.Machine("Quencher", "Quencher", 60, 0, 1, 0, quenching));
        var db = Resolve<ProductDatabase>();

        string[] Ids(System.Collections.Generic.IEnumerable<ProductionSource> sources) =>
            sources.Select(s => s.Machine.Id.Value).ToArray();
        // Sources keep the world's machine order.
        Assert.Equal(new[] { "BlastFurnace", "ArcFurnace" }, Ids(db.GetSources(Product("Iron"))));
        Assert.Equal(new[] { "Converter", "Quencher" }, Ids(db.GetConsumers(Product("Iron"))));
        // Quencher's slag is hidden, so Converter is the only source.
        Assert.Equal(new[] { "Converter" }, Ids(db.GetSources(Product("Slag"))));
        // A product with no visible source or consumer gives null, not an empty sequence.
        Assert.Null(db.GetSources(Product("IronOre")));
        Assert.Null(db.GetConsumers(water));
        // Water is in the world but absent here, since it appears only as a hidden input.
        Assert.Equal(new[] { "Iron", "Steel", "Slag", "IronOre", "Coal" }, db.AllActiveProducts.Select(p => p.Id.Value));
    }
}
