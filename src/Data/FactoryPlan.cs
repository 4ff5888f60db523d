/*
 * Keeps a list of planned machine and recipe pairs with counts, plus a PlanSummary of their
 * combined power, computing, workers, maintenance, construction costs and per-minute input and
 * output rates. Add, Remove and SetCount each finish by calling Recalculate, which resets the
 * summary and rebuilds it from every item. Editing Items or a PlanItem's Count directly therefore
 * needs a manual Recalculate afterwards. CalculateMachinesNeeded works apart from the plan and
 * sizes a machine count for a target output.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;
using Mafi.Core.Factory.Recipes;

namespace FactoryManager.Data
{
    public class FactoryPlan
    {
        public Lyst<PlanItem> Items { get; } = new();
        public PlanSummary Summary { get; } = new();

        /// <summary>
        /// Merges into an existing item with the same machine and the same RecipeEntry instance, so
        /// adding twice sums the counts instead of adding a second row. Counts of zero or less are
        /// ignored.
        /// </summary>
        public void Add(MachineProto machine, RecipeEntry recipe, int count = 1)
        {
            if (count <= 0) return;

            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Machine == machine && Items[i].Recipe == recipe)
                {
                    Items[i].Count += count;
                    Recalculate();
                    return;
                }
            }

            Items.Add(new PlanItem(machine, recipe, count));
            Recalculate();
        }

        /// <summary>
        /// Drops the whole item whatever its count. Add never makes duplicates, so stopping at the
        /// first match is enough. The summary is rebuilt even when nothing matched.
        /// </summary>
        public void Remove(MachineProto machine, RecipeEntry recipe)
        {
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Machine == machine && Items[i].Recipe == recipe)
                {
                    Items.RemoveAt(i);
                    break;
                }
            }
            Recalculate();
        }

        /// <summary>
        /// An index out of range does nothing. A count of zero or less removes the row, which
        /// shifts every later index down by one.
        /// </summary>
        public void SetCount(int index, int count)
        {
            if (index < 0 || index >= Items.Count) return;
            if (count <= 0)
            {
                Items.RemoveAt(index);
            }
            else
            {
                Items[index].Count = count;
            }
            Recalculate();
        }

        public void Clear()
        {
            Items.Clear();
            // Resetting directly gives the same result Recalculate would give on an empty list.
            Summary.Reset();
        }

        public void Recalculate()
        {
            // Rebuilding from zero keeps repeated calls from double-counting.
            Summary.Reset();
            var totalMachines = 0;

            foreach (var item in Items)
            {
                var count = item.Count;
                var recipe = item.Recipe;

                totalMachines += count;
                Summary.TotalPowerPerTick += item.Machine.ConsumedPowerPerTick * count;
                // Per-tick power times 10 ticks per second times the count, in integers: for
                // example, 50 × 10 × 3 = 1500.
                Summary.TotalPowerPerSecond += item.Machine.ConsumedPowerPerTick.Value * 10 * count;
                Summary.TotalComputingPerTick += item.Machine.ComputingConsumed * count;
                Summary.TotalWorkers += item.Machine.Costs.Workers * count;

                // Machines with zero maintenance add nothing. Other values are converted to float,
                // then scaled by the count.
                if (!item.Machine.Costs.Maintenance.MaintenancePerMonth.IsZero)
                {
                    var maint = item.Machine.Costs.Maintenance.MaintenancePerMonth.Value.ToFloat();
                    Summary.TotalMaintenancePerMonth += maint * count;
                }

                foreach (var cost in item.Machine.Costs.BaseConstructionCost.Products)
                {
                    // Cost lines without a product are skipped. Quantities scale by the count and
                    // add up per product across all items.
                    if (cost.Product == null) continue;
                    Summary.AddConstructionCost(cost.Product, cost.Quantity.Value * count);
                }

                foreach (var input in recipe.Inputs)
                {
                    // For example, input quantity 6 on a 40-tick recipe runs at 90 per minute, so
                    // two machines add 180. Inputs and outputs stay in separate dictionaries and
                    // are never netted against each other.
                    var rate = recipe.RatePerMinute(input.Quantity) * count;
                    Summary.AddInputRate(input.Product, rate);
                }

                foreach (var output in recipe.Outputs)
                {
                    var rate = recipe.RatePerMinute(output.Quantity) * count;
                    Summary.AddOutputRate(output.Product, rate);
                }
            }

            Summary.TotalMachines = totalMachines;
        }

        /// <summary>
        /// Only the first output is used. At 90 per minute and a target of 200, the result is
        /// ceiling(2.22) = 3 machines. It returns 0 when the recipe has no outputs or its rate is
        /// not positive.
        /// </summary>
        public int CalculateMachinesNeeded(RecipeEntry recipe, int targetPerMinute)
        {
            if (recipe.Outputs.Length == 0) return 0;
            var outputRate = recipe.RatePerMinute(recipe.Outputs[0].Quantity);
            if (outputRate <= 0) return 0;
            return (int)System.Math.Ceiling(targetPerMinute / outputRate);
        }
    }

    public class PlanItem
    {
        public MachineProto Machine { get; }
        public RecipeEntry Recipe { get; }
        /// <summary>
        /// Settable, but setting it directly skips Recalculate.
        /// </summary>
        public int Count { get; set; }

        public PlanItem(MachineProto machine, RecipeEntry recipe, int count)
        {
            Machine = machine;
            Recipe = recipe;
            Count = count;
        }
    }

    public class PlanSummary
    {
        public int TotalMachines { get; set; }
        public Electricity TotalPowerPerTick { get; set; }
        public int TotalPowerPerSecond { get; set; }
        public Computing TotalComputingPerTick { get; set; }
        public int TotalWorkers { get; set; }
        public float TotalMaintenancePerMonth { get; set; }

        public Dict<ProductProto, int> ConstructionCosts { get; } = new();
        public Dict<ProductProto, double> InputRates { get; } = new();
        public Dict<ProductProto, double> OutputRates { get; } = new();

        public void Reset()
        {
            TotalMachines = 0;
            TotalPowerPerTick = Electricity.Zero;
            TotalPowerPerSecond = 0;
            TotalComputingPerTick = Computing.Zero;
            TotalWorkers = 0;
            TotalMaintenancePerMonth = 0;
            ConstructionCosts.Clear();
            InputRates.Clear();
            OutputRates.Clear();
        }

        /// <summary>
        /// Adds to the product's running total, or starts one at this quantity.
        /// </summary>
        public void AddConstructionCost(ProductProto product, int quantity)
        {
            if (ConstructionCosts.TryGetValue(product, out var existing))
                ConstructionCosts[product] = existing + quantity;
            else
                ConstructionCosts[product] = quantity;
        }

        public void AddInputRate(ProductProto product, double rate)
        {
            if (InputRates.TryGetValue(product, out var existing))
                InputRates[product] = existing + rate;
            else
                InputRates[product] = rate;
        }

        public void AddOutputRate(ProductProto product, double rate)
        {
            if (OutputRates.TryGetValue(product, out var existing))
                OutputRates[product] = existing + rate;
            else
                OutputRates[product] = rate;
        }
    }
}
