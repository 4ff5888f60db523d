/*
 * Turns a target product and a rate per minute into a tree of product nodes, then adds up that
 * tree. Calculate calls BuildNode, which picks one production source per product, sizes its
 * machine count and adds a child node for each recipe input at a proportional rate. A visited set
 * stops cycles along a branch. AggregateSummary then walks the finished tree once and fills a
 * fresh ChainSummary with machine counts, power, workers, maintenance and product rates. Sources
 * come from the injected product database.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Maintenance;

namespace FactoryManager.Data;

/// <summary>
/// Pairs the root of the product tree with the summary totals that Calculate fills right after
/// building the tree.
/// </summary>
public class ChainResult
{
    public ChainNode Root { get; }
    public ChainSummary Summary { get; } = new ChainSummary();

    public ChainResult(ChainNode root)
    {
        Root = root;
    }
}

/// <summary>
/// Running totals over every machine entry in a chain tree. AggregateSummary only adds to these
/// fields and never clears them, so one summary must not be filled twice.
/// </summary>
public class ChainSummary
{
    /// <summary>
    /// Summed per machine prototype across the whole tree, so the same machine used at two depths
    /// shows one combined count.
    /// </summary>
    public Dict<MachineProto, int> MachineCounts { get; } = new Dict<MachineProto, int>();
    public int TotalMachines { get; set; }
    public Electricity TotalPowerPerTick { get; set; }
    public int TotalWorkers { get; set; }
    public float TotalMaintenancePerMonth { get; set; }
    /// <summary>
    /// Rates per minute: TotalInputs holds leaf products, TotalOutputs holds the root product plus
    /// by-products, and NetIntermediate holds products made inside the chain.
    /// </summary>
    public Dict<ProductProto, double> TotalInputs { get; } = new Dict<ProductProto, double>();
    public Dict<ProductProto, double> TotalOutputs { get; } = new Dict<ProductProto, double>();
    public Dict<ProductProto, double> NetIntermediate { get; } = new Dict<ProductProto, double>();

    public void Reset()
    {
        MachineCounts.Clear();
        TotalMachines = 0;
        TotalPowerPerTick = Electricity.Zero;
        TotalWorkers = 0;
        TotalMaintenancePerMonth = 0f;
        TotalInputs.Clear();
        TotalOutputs.Clear();
        NetIntermediate.Clear();
    }
}

[GlobalDependency(RegistrationMode.AsSelf)]
public class ChainCalculator
{
    private readonly ProductDatabase _productDb;
    /// <summary>
    /// The root is depth 0, so a product reached at depth 10 is left as a leaf even if it has
    /// sources.
    /// </summary>
    private static readonly int MaxDepth = 10;

    public ChainCalculator(ProductDatabase productDb)
    {
        _productDb = productDb;
    }

    public Lyst<ProductionSource> GetAvailableSources(ProductProto product)
    {
        return _productDb.GetSources(product);
    }

    public ChainResult Calculate(ProductProto targetProduct, double targetRatePerMinute, ProductionSource preferredSource = null)
    {
        // A new visited set per call means cycle checks never carry over between calculations.
        var visited = new Set<ProductProto>();
        var root = BuildNode(targetProduct, targetRatePerMinute, visited, 0, preferredSource);
        var result = new ChainResult(root);
        AggregateSummary(root, result.Summary);
        return result;
    }

    /// <summary>
    /// A product with no sources, one already being expanded higher up this branch, or one at
    /// MaxDepth stays a leaf with no production methods. Otherwise the preferred source, or the
    /// first one, supplies the rate, and each input becomes a child at the rate it must supply.
    /// </summary>
    private ChainNode BuildNode(ProductProto product, double ratePerMinute, Set<ProductProto> visited, int depth, ProductionSource preferredSource)
    {
        var node = new ChainNode(product, ratePerMinute);
        var sources = _productDb.GetSources(product);
        // Because || short-circuits, visited.Add runs only after the other checks pass. A product
        // is therefore marked only when it will really be expanded, and the Remove below always
        // matches an Add.
        if (sources == null || sources.Count == 0 || depth >= MaxDepth || !visited.Add(product))
            return node;

        // Children are always built with a null preferred source, so the caller's choice affects
        // only the root, and every deeper product uses its first source.
        var source = preferredSource ?? sources[0];
        var output = MainOutput(source.Binding.Recipe, product);
        // Machine count is rounded up so the full rate is met. For example, if one machine yields
        // 25/min and 60/min is wanted, 60 / 25 = 2.4 gives 3 machines.
        int machines = (int)System.Math.Ceiling(ratePerMinute / source.RatePerMinute(output.Quantity.Value));
        node.ProductionMethods.Add(new ChainMachineNode(source.Machine, source.Binding, machines));

        foreach (var input in source.Binding.Recipe.AllUserVisibleInputs)
        {
            if (input.HideInUi || input.Product == null) continue;
            // Input rates scale with the main output's quantity. At 60/min with 3 input units per
            // 2 output units, 60 * 3 / 2 = 90/min of that input is needed.
            var inputRate = ratePerMinute * input.Quantity.Value / output.Quantity.Value;
            node.Children.Add(BuildNode(input.Product, inputRate, visited, depth + 1, null));
        }

        // Unmarking on the way out blocks a product only on the current path, so the same product
        // can still be fully expanded in a sibling branch.
        visited.Remove(product);
        return node;
    }

    /// <summary>
    /// Returns the first user-visible output of the recipe that is the given product, or null when
    /// the recipe does not show it.
    /// </summary>
    private static ProductQuantity MainOutput(RecipeProto recipe, ProductProto product)
    {
        foreach (var output in recipe.AllUserVisibleOutputs)
        {
            if (output.Product == product) return output;
        }
        return null;
    }

    /// <summary>
    /// Machines add their counts, power, workers and maintenance; leaves are raw inputs; the root
    /// and the by-products of every used recipe are outputs; inner products are intermediates.
    /// </summary>
    private void AggregateSummary(ChainNode node, ChainSummary summary, bool isRoot = true)
    {
        if (node.ProductionMethods.Count == 0)
        {
            AddRate(summary.TotalInputs, node.Product, node.TargetRatePerMinute);
            return;
        }

        AddRate(isRoot ? summary.TotalOutputs : summary.NetIntermediate, node.Product, node.TargetRatePerMinute);
        foreach (var method in node.ProductionMethods)
        {
            var machine = method.Machine;
            var count = method.MachineCount;
            // Adds this entry's count to any count already recorded for the same machine prototype
            // elsewhere in the tree.
            summary.MachineCounts[machine] = (summary.MachineCounts.TryGetValue(machine, out var n) ? n : 0) + count;
            summary.TotalMachines += count;
            summary.TotalPowerPerTick += machine.ConsumedPowerPerTick * count;
            summary.TotalWorkers += machine.Costs.Workers * count;
            summary.TotalMaintenancePerMonth += machine.Costs.Maintenance.MaintenancePerMonth.Value.ToFloat() * count;

            // By-product rates are scaled by the main output's quantity. For a node at 60/min
            // whose recipe yields 2 of the main product and 1 of a by-product, 60 * 1 / 2 =
            // 30/min.
            var mainQuantity = MainOutput(method.Binding.Recipe, node.Product).Quantity.Value;
            foreach (var output in method.Binding.Recipe.AllUserVisibleOutputs)
            {
                // The node's own product is skipped here because its rate was already added above
                // as an output or an intermediate.
                if (output.HideInUi || output.Product == null || output.Product == node.Product) continue;
                AddRate(summary.TotalOutputs, output.Product, node.TargetRatePerMinute * output.Quantity.Value / mainQuantity);
            }
        }

        // Every non-root product that has machines lands in NetIntermediate, even when the same
        // product is also an output elsewhere.
        foreach (var child in node.Children)
            AggregateSummary(child, summary, false);
    }

    private static void AddRate(Dict<ProductProto, double> rates, ProductProto product, double rate)
    {
        // Adds the rate to any earlier entry for the product, so products reached in several
        // branches are summed.
        rates[product] = rates.TryGetValue(product, out var existing) ? existing + rate : rate;
    }
}
