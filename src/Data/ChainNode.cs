/*
 * Defines the nodes of the production tree that the chain calculator builds. A ChainNode stands
 * for a product at a target rate. Its ProductionMethods hold ChainMachineNode entries, each a
 * machine, its recipe binding and a count, and its Children are the products those recipes
 * consume.
 */
using Mafi.Collections;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;

namespace FactoryManager.Data;

public class ChainMachineNode
{
    public MachineProto Machine { get; }
    public MachineRecipeBinding Binding { get; }
    public int MachineCount { get; set; }

    public ChainMachineNode(MachineProto machine, MachineRecipeBinding binding, int count)
    {
        Machine = machine;
        Binding = binding;
        MachineCount = count;
    }
}

public class ChainNode
{
    public ChainNodeType NodeType { get; }
    public ProductProto Product { get; }
    /// <summary>
    /// Per minute. The calculator also uses it to scale by-product rates and the rates of this
    /// node's children.
    /// </summary>
    public double TargetRatePerMinute { get; set; }
    public Lyst<ChainMachineNode> ProductionMethods { get; } = new Lyst<ChainMachineNode>();
    /// <summary>
    /// These three members are set only by the machine constructor. Product nodes leave them unset
    /// and keep their machine data in ProductionMethods instead.
    /// </summary>
    public MachineProto Machine { get; }
    public MachineRecipeBinding? Binding { get; }
    public int MachineCount { get; set; }
    public Lyst<ChainNode> Children { get; } = new Lyst<ChainNode>();

    public ChainNode(ProductProto product, double targetRatePerMinute)
    {
        NodeType = ChainNodeType.Product;
        Product = product;
        TargetRatePerMinute = targetRatePerMinute;
    }

    public ChainNode(MachineProto machine, MachineRecipeBinding binding, int machineCount)
    {
        NodeType = ChainNodeType.Machine;
        Machine = machine;
        Binding = binding;
        MachineCount = machineCount;
    }

    /// <summary>
    /// Prints the product id and rate to one decimal, or the machine id, count and recipe id,
    /// depending on the node type.
    /// </summary>
    public override string ToString()
    {
        if (NodeType == ChainNodeType.Product)
            return $"Product: {Product?.Id.Value} @ {TargetRatePerMinute:F1}/m";
        return $"Machine: {Machine?.Id.Value} x{MachineCount} ({Binding?.Recipe.Id.Value})";
    }
}
