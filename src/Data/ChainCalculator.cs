using Mafi;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Maintenance;

namespace FactoryManager.Data;

/// <summary>
/// Result of one calculation: the root product node and totals gathered from the tree.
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

public class ChainSummary
{
    public Dict<MachineProto, int> MachineCounts { get; } = new Dict<MachineProto, int>();
    public int TotalMachines { get; set; }
    public Electricity TotalPowerPerTick { get; set; }
    public int TotalWorkers { get; set; }
    public float TotalMaintenancePerMonth { get; set; }
    public Dict<ProductProto, double> TotalInputs { get; } = new Dict<ProductProto, double>();
    public Dict<ProductProto, double> TotalOutputs { get; } = new Dict<ProductProto, double>();
    public Dict<ProductProto, double> NetIntermediate { get; } = new Dict<ProductProto, double>();

    /// <summary>
    /// Clears every total and dictionary, so a summary object can be filled again from a new tree.
    /// </summary>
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
public partial class ChainCalculator
{
    private readonly ProductDatabase _productDb;
    /// <summary>
    /// Depth limit passed down through BuildNode to bound recursion in long or cyclic chains.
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

    /// <summary>
    /// A fresh visited set per call tracks products already expanded; the summary is aggregated
    /// only after the full tree is built.
    /// </summary>
    public ChainResult Calculate(ProductProto targetProduct, double targetRatePerMinute, ProductionSource preferredSource = null)
    {
        var visited = new Set<ProductProto>();
        var root = BuildNode(targetProduct, targetRatePerMinute, visited, 0, preferredSource);
        var result = new ChainResult(root);
        AggregateSummary(root, result.Summary);
        return result;
    }
}
