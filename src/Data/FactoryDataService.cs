/*
 * Builds a catalog of the machines the player can build that have at least one recipe, and sorts
 * each into one named category by matching keywords in its recipes' product ids or in its own id.
 * Load does the work once per instance. GetEntry, Categories and AllMachines each call Load first,
 * so callers need no setup step. Each machine gets a MachineEntry that copies its power,
 * computing, worker and cost figures and holds one RecipeEntry per recipe binding. RecipeEntry
 * turns a binding's tick duration into per-second and per-minute rates for the integer quantities
 * in ProductInputEntry and ProductOutputEntry.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Economy;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Maintenance;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace FactoryManager.Data
{
    /// <summary>
    /// Marked as a global dependency; its only constructor takes the ProtosDb that Load reads
    /// prototypes from.
    /// </summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public class FactoryDataService
    {
        private readonly ProtosDb _protosDb;
        /// <summary>
        /// Set at the start of Load and never cleared, so the catalog is built at most once per
        /// instance.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Only machines that pass Load's filters have an entry here, which is why GetEntry can
        /// return null.
        /// </summary>
        private readonly Dict<MachineProto, MachineEntry> _machineEntries = new();
        /// <summary>
        /// Keys are the category names ClassifyMachine returns, and a category exists only once
        /// some machine has landed in it.
        /// </summary>
        private readonly Dict<string, MachineCategory> _categories = new();

        public FactoryDataService(ProtosDb protosDb)
        {
            _protosDb = protosDb;
        }

        public void Load()
        {
            if (_loaded) return;
            _loaded = true;

            _categories.Clear();
            _machineEntries.Clear();

            foreach (var machine in _protosDb.All<MachineProto>())
            {
                // Null entries, machines the player cannot build and machines with no recipes get
                // no entry and appear in no category.
                if (machine == null || machine.CannotBeBuiltByPlayer) continue;
                if (machine.Recipes.Count == 0) continue;

                var entry = new MachineEntry(machine);
                _machineEntries[machine] = entry;

                // Each machine joins exactly one category, the one from the first test in
                // ClassifyMachine that matches.
                var categoryName = ClassifyMachine(machine);
                if (!_categories.TryGetValue(categoryName, out var cat))
                {
                    cat = new MachineCategory(categoryName);
                    _categories[categoryName] = cat;
                }
                cat.Machines.Add(machine);
            }
        }

        /// <summary>
        /// Tests run in a fixed order and the first match wins, so the order settles overlaps. A
        /// machine that takes an ore and outputs a product whose id contains "Iron" is
        /// Metalworking, never Mining. An output id containing "Fuel" or "Gas" would fit both
        /// Chemistry and Fluids, but it gets Chemistry because Chemistry is tested first. Every
        /// match is a case-insensitive substring test.
        /// </summary>
        private string ClassifyMachine(MachineProto machine)
        {
            if (HasRecipeWithOutput(machine, "Iron") || HasRecipeWithOutput(machine, "Copper") ||
                HasRecipeWithOutput(machine, "Steel") || HasRecipeWithOutput(machine, "Gold") ||
                HasRecipeWithOutput(machine, "Aluminum") || HasRecipeWithOutput(machine, "Lead") ||
                HasRecipeWithOutput(machine, "Molten") || HasRecipeWithOutput(machine, "Ingot"))
                return "Metalworking";

            if (HasRecipeWithOutput(machine, "Plastic") || HasRecipeWithOutput(machine, "Chemical") ||
                HasRecipeWithOutput(machine, "Acid") || HasRecipeWithOutput(machine, "Sulfur") ||
                HasRecipeWithOutput(machine, "Naphtha") || HasRecipeWithOutput(machine, "Fuel") ||
                HasRecipeWithOutput(machine, "Lubricant") || HasRecipeWithOutput(machine, "Rubber"))
                return "Chemistry";

            if (HasRecipeWithOutput(machine, "Circuit") || HasRecipeWithOutput(machine, "Electronics") ||
                HasRecipeWithOutput(machine, "Cpu") || HasRecipeWithOutput(machine, "Display") ||
                HasRecipeWithOutput(machine, "Silicon") || HasRecipeWithOutput(machine, "Wafer"))
                return "Electronics";

            // Food also looks at inputs, so a machine consuming any product whose id contains
            // "Corn" counts as Food whatever it outputs.
            if (HasRecipeWithOutput(machine, "Food") || HasRecipeWithOutput(machine, "Bread") ||
                HasRecipeWithOutput(machine, "Meal") || HasRecipeWithOutput(machine, "Snack") ||
                HasRecipeWithOutput(machine, "Cake") || HasRecipeWithOutput(machine, "Sausage") ||
                HasRecipeWithInput(machine, "Wheat") || HasRecipeWithInput(machine, "Corn") ||
                HasRecipeWithInput(machine, "Vegetable") || HasRecipeWithInput(machine, "Potato"))
                return "Food";

            // Mining checks inputs only, and it runs after Metalworking, so a smelter that takes
            // ore and outputs metal never reaches this test.
            if (HasRecipeWithInput(machine, "Ore") || HasRecipeWithInput(machine, "Rock") ||
                HasRecipeWithInput(machine, "Sand") || HasRecipeWithInput(machine, "Limestone") ||
                HasRecipeWithInput(machine, "Coal") || HasRecipeWithInput(machine, "Uranium"))
                return "Mining";

            if (HasRecipeWithInput(machine, "Wood") || HasRecipeWithInput(machine, "Log") ||
                HasRecipeWithInput(machine, "Tree") || HasRecipeWithOutput(machine, "Wood") ||
                HasRecipeWithOutput(machine, "Log"))
                return "Forestry";

            if (HasRecipeWithOutput(machine, "Water") || HasRecipeWithOutput(machine, "Steam") ||
                HasRecipeWithOutput(machine, "Gas") || HasRecipeWithOutput(machine, "Air") ||
                HasRecipeWithInput(machine, "Water") || HasRecipeWithInput(machine, "Steam"))
                return "Fluids";

            // From here the tests read the machine's own id instead of its recipes, so they only
            // decide machines that no product keyword caught.
            if (machine.Id.Value.IndexOf("Farm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Chicken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Fishery", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Agriculture";

            if (machine.Id.Value.IndexOf("Generator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Reactor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Turbine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Boiler", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Burner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                machine.Id.Value.IndexOf("Solar", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Power";

            // Fallback for machines that match no keyword at all.
            return "General";
        }

        /// <summary>
        /// True when any user-visible input of any recipe has a product id containing keyword,
        /// ignoring case. A null product makes the lifted comparison null, which counts as false.
        /// </summary>
        private bool HasRecipeWithInput(MachineProto machine, string keyword) =>
            machine.Recipes.Any(r => r.AllUserVisibleInputs.Any(i => i.Product?.Id.Value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>
        /// Same test as HasRecipeWithInput, run over the recipes' outputs.
        /// </summary>
        private bool HasRecipeWithOutput(MachineProto machine, string keyword) =>
            machine.Recipes.Any(r => r.AllUserVisibleOutputs.Any(o => o.Product?.Id.Value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>
        /// Returns null for a machine that Load filtered out or never saw.
        /// </summary>
        public MachineEntry GetEntry(MachineProto machine)
        {
            Load();
            return _machineEntries.TryGetValue(machine, out var e) ? e : null;
        }

        /// <summary>
        /// Hands back the service's own dictionary, so anything a caller changes in it changes the
        /// catalog.
        /// </summary>
        public Dict<string, MachineCategory> Categories
        {
            get
            {
                Load();
                return _categories;
            }
        }

        /// <summary>
        /// Yields the catalogued machines straight from the entry dictionary's keys.
        /// </summary>
        public System.Collections.Generic.IEnumerable<MachineProto> AllMachines
        {
            get
            {
                Load();
                return _machineEntries.Keys;
            }
        }
    }

    /// <summary>
    /// A named group that Load fills, one machine at a time, in the order it meets them.
    /// </summary>
    public class MachineCategory
    {
        public string Name { get; }
        public Lyst<MachineProto> Machines { get; } = new();

        public MachineCategory(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Copies the prototype's power, computing, workers, construction cost and maintenance into
    /// properties when it is built.
    /// </summary>
    public class MachineEntry
    {
        public MachineProto Proto { get; }
        public Electricity PowerPerTick { get; }
        public Computing ComputingPerTick { get; }
        public int Workers { get; }
        public AssetValue ConstructionCost { get; }
        public MaintenanceCosts Maintenance { get; }
        public RecipeEntry[] RecipeEntries { get; }

        public MachineEntry(MachineProto proto)
        {
            Proto = proto;
            PowerPerTick = proto.ConsumedPowerPerTick;
            ComputingPerTick = proto.ComputingConsumed;
            Workers = proto.Costs.Workers;
            ConstructionCost = proto.Costs.BaseConstructionCost;
            Maintenance = proto.Costs.Maintenance;

            var entries = new Lyst<RecipeEntry>();
            // One RecipeEntry per binding, each with that binding's own duration and multiplier,
            // so the same recipe can give different rates on different machines.
            foreach (var binding in proto.RecipeBindings.AsEnumerable())
            {
                entries.Add(new RecipeEntry(binding.Recipe, binding.Duration, binding.Multiplier));
            }
            RecipeEntries = entries.ToArray();
        }
    }

    public class RecipeEntry
    {
        public RecipeProto Proto { get; }
        public int DurationTicks { get; }
        public int Multiplier { get; }
        public double SecondsPerCycle { get; }
        public ProductInputEntry[] Inputs { get; }
        public ProductOutputEntry[] Outputs { get; }

        public RecipeEntry(RecipeProto recipe, Duration duration, int multiplier)
        {
            Proto = recipe;
            // For example, a 40-tick duration gives 4 seconds per cycle.
            DurationTicks = duration.Ticks;
            Multiplier = multiplier;
            // 600 ticks per minute, so 10 per second.
            SecondsPerCycle = DurationTicks / 10.0;
            // Keeps only product and integer quantity. Null products are kept here, unlike in
            // ProductDatabase, which drops them.
            Inputs = recipe.AllUserVisibleInputs.Select(i => new ProductInputEntry(i.Product, i.Quantity.Value)).ToArray();
            Outputs = recipe.AllUserVisibleOutputs.Select(o => new ProductOutputEntry(o.Product, o.Quantity.Value)).ToArray();
        }

        /// <summary>
        /// quantity times Multiplier is integer multiplication, then a floating-point division. For
        /// example, quantity 6, multiplier 1 and 40 ticks give 6 / 4.0 = 1.5 per second. A zero
        /// duration gives infinity, or NaN when the quantity is also zero.
        /// </summary>
        public double RatePerSecond(int quantity) => quantity * Multiplier / SecondsPerCycle;
        /// <summary>
        /// Same rate in minutes: 6 × 1 / (40 / 600.0) = 90 per minute, which is 60 times the
        /// per-second value.
        /// </summary>
        public double RatePerMinute(int quantity) => quantity * Multiplier / (DurationTicks / 600.0);
    }

    public class ProductInputEntry
    {
        public ProductProto Product { get; }
        public int Quantity { get; }
        public ProductInputEntry(ProductProto product, int quantity)
        {
            Product = product;
            Quantity = quantity;
        }
    }

    public class ProductOutputEntry
    {
        public ProductProto Product { get; }
        public int Quantity { get; }
        public ProductOutputEntry(ProductProto product, int quantity)
        {
            Product = product;
            Quantity = quantity;
        }
    }
}
