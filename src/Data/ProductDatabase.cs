/*
 * Indexes the machines the player can build that have recipes, by product. For every recipe
 * binding it records which machines output each visible product and which consume it, then lists
 * every product found on either side. Load runs once per instance. GetSources and GetConsumers
 * call Load, but the public collections do not, so reading them before any Load call gives empty
 * results. ProductionSource pairs a machine with its binding and converts quantities into
 * per-minute rates.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Prototypes;

namespace FactoryManager.Data
{
    [GlobalDependency(RegistrationMode.AsEverything)]
    public class ProductDatabase
    {
        private readonly ProtosDb _protosDb;
        /// <summary>
        /// Never reset, so the index reflects the prototypes present at the first Load.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Maps each product to every machine and binding that outputs it. A machine appears once
        /// per binding, and once per output line that lists the product.
        /// </summary>
        public Dict<ProductProto, Lyst<ProductionSource>> ProductSources { get; } = new();
        public Dict<ProductProto, Lyst<ProductionSource>> ProductConsumers { get; } = new();
        public Lyst<MachineProto> AllMachines { get; } = new();
        public Lyst<ProductProto> AllActiveProducts { get; } = new();

        public ProductDatabase(ProtosDb protosDb)
        {
            _protosDb = protosDb;
        }

        public void Load()
        {
            if (_loaded) return;
            _loaded = true;

            ProductSources.Clear();
            ProductConsumers.Clear();
            AllMachines.Clear();
            AllActiveProducts.Clear();

            foreach (var machine in _protosDb.All<MachineProto>())
            {
                // Same filter as FactoryDataService, so the two catalogs cover the same machines.
                if (machine == null || machine.CannotBeBuiltByPlayer) continue;
                if (machine.Recipes.Count == 0) continue;

                AllMachines.Add(machine);

                foreach (var binding in machine.RecipeBindings.AsEnumerable())
                {
                    var recipe = binding.Recipe;
                    foreach (var input in recipe.AllUserVisibleInputs)
                    {
                        // Lines hidden in the UI and lines without a product are skipped, so those
                        // products appear in neither index.
                        if (input.HideInUi || input.Product == null) continue;
                        var product = input.Product;
                        if (!ProductConsumers.TryGetValue(product, out var consumers))
                        {
                            consumers = new Lyst<ProductionSource>();
                            ProductConsumers[product] = consumers;
                        }
                        consumers.Add(new ProductionSource(machine, binding));
                    }
                    foreach (var output in recipe.AllUserVisibleOutputs)
                    {
                        if (output.HideInUi || output.Product == null) continue;
                        var product = output.Product;
                        if (!ProductSources.TryGetValue(product, out var sources))
                        {
                            sources = new Lyst<ProductionSource>();
                            ProductSources[product] = sources;
                        }
                        sources.Add(new ProductionSource(machine, binding));
                    }
                }
            }

            // Products with producers are listed first, then products that are only consumed. The
            // set keeps a product found in both dictionaries from being listed twice.
            var productSet = new Set<ProductProto>();
            foreach (var kv in ProductSources)
            {
                if (productSet.Add(kv.Key))
                    AllActiveProducts.Add(kv.Key);
            }
            foreach (var kv in ProductConsumers)
            {
                if (productSet.Add(kv.Key))
                    AllActiveProducts.Add(kv.Key);
            }
        }

        /// <summary>
        /// Returns null, not an empty list, for a product nothing produces.
        /// </summary>
        public Lyst<ProductionSource> GetSources(ProductProto product)
        {
            Load();
            return ProductSources.TryGetValue(product, out var s) ? s : null;
        }

        public Lyst<ProductionSource> GetConsumers(ProductProto product)
        {
            Load();
            return ProductConsumers.TryGetValue(product, out var c) ? c : null;
        }
    }

    public class ProductionSource
    {
        public MachineProto Machine { get; }
        public MachineRecipeBinding Binding { get; }

        public ProductionSource(MachineProto machine, MachineRecipeBinding binding)
        {
            Machine = machine;
            Binding = binding;
        }

        public double RatePerMinute(int quantity)
        {
            // For example, quantity 2, multiplier 1 and 60 ticks give 2 / 0.1 = 20 per minute.
            return quantity * Binding.Multiplier / (Binding.Duration.Ticks / 600.0);
        }

        public double ConsumeRatePerMinute(int quantity)
        {
            // Same formula as RatePerMinute, applied to consumed quantities.
            return quantity * Binding.Multiplier / (Binding.Duration.Ticks / 600.0);
        }
    }
}
