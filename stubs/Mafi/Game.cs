// Stand-in for the game's API (the Mafi.* namespaces) and its DI container: only what the mod
// calls, plus what the host needs to fill the protos and load a mod. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Economy;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity;

namespace Mafi
{
    public struct Option<T> { public static Option<T> None => default; }

    public static class Log
    {
        public static void Error(string message) => Console.Error.WriteLine("ERROR " + message);
        public static void Warning(string message) => Console.Error.WriteLine("WARNING " + message);
    }

    public enum RegistrationMode { AsSelf, AsEverything }

    [AttributeUsage(AttributeTargets.Class)]
    public class GlobalDependencyAttribute : Attribute
    {
        public GlobalDependencyAttribute(RegistrationMode mode) { }
    }

    public class VersionSlim { }

    public readonly struct Duration
    {
        public readonly int Ticks;
        public Duration(int ticks) { Ticks = ticks; }
    }

    public readonly struct Quantity
    {
        public readonly int Value;
        public Quantity(int value) { Value = value; }
    }

    public readonly struct Fix32
    {
        private readonly float _value;
        public Fix32(float value) { _value = value; }
        public float ToFloat() => _value;
    }

    public readonly struct PartialQuantity
    {
        public readonly Fix32 Value;
        public PartialQuantity(float value) { Value = new Fix32(value); }
        public bool IsZero => Value.ToFloat() == 0;
    }

    /// <summary>Power in kW.</summary>
    public readonly struct Electricity
    {
        public static readonly Electricity Zero = default;
        public readonly int Value;
        public Electricity(int value) { Value = value; }
        public bool IsNotZero => Value != 0;
        public LocStrFormatted Format() => new LocStrFormatted($"{Value} kW");
        public static Electricity operator +(Electricity a, Electricity b) => new Electricity(a.Value + b.Value);
        public static Electricity operator *(Electricity a, int n) => new Electricity(a.Value * n);
    }

    public readonly struct Computing
    {
        public static readonly Computing Zero = default;
        public readonly int Value;
        public Computing(int value) { Value = value; }
        public static Computing operator +(Computing a, Computing b) => new Computing(a.Value + b.Value);
        public static Computing operator *(Computing a, int n) => new Computing(a.Value * n);
    }

    public class DependencyResolverBuilder
    {
        private readonly Dict<Type, object> _instances = new Dict<Type, object>();
        private readonly Set<Type> _registered = new Set<Type>();

        public Registration RegisterDependency<T>() => new Registration(_registered, typeof(T));

        /// <summary>For the host's own instances, such as its ProtosDb.</summary>
        public void RegisterInstance<T>(T instance) => _instances[typeof(T)] = instance;

        public DependencyResolver Build() => new DependencyResolver(_instances, _registered);

        public class Registration
        {
            private readonly Set<Type> _registered;
            private readonly Type _type;
            internal Registration(Set<Type> registered, Type type) { _registered = registered; _type = type; }
            public void AsSelf() => _registered.Add(_type);
        }
    }

    /// <summary>
    /// Builds a registered class, or one marked [GlobalDependency], through its constructor,
    /// resolving each parameter; one instance per type.
    /// </summary>
    public class DependencyResolver
    {
        private readonly Dict<Type, object> _instances;
        private readonly Set<Type> _registered;

        internal DependencyResolver(Dict<Type, object> instances, Set<Type> registered)
        {
            _instances = new Dict<Type, object>(instances) { [typeof(DependencyResolver)] = this };
            _registered = registered;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (_instances.TryGetValue(type, out var existing)) return existing;
            if (!_registered.Contains(type) && type.GetCustomAttribute<GlobalDependencyAttribute>() == null)
                throw new InvalidOperationException($"No dependency registered for {type.Name}");
            var ctor = type.GetConstructors().Single();
            var instance = ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            _instances[type] = instance;
            return instance;
        }
    }
}

namespace Mafi.Collections
{
    public class Lyst<T> : List<T>
    {
        public Lyst() { }
        public Lyst(IEnumerable<T> items) : base(items) { }
        public bool Any(Func<T, bool> predicate) => Enumerable.Any(this, predicate);
        public IEnumerable<T> AsEnumerable() => this;
    }

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public Dict() { }
        public Dict(IDictionary<TKey, TValue> items) : base(items) { }
    }

    public class Set<T> : HashSet<T> { }
}

namespace Mafi.Localization
{
    /// <summary>The game's current language; the host sets it.</summary>
    public static class LocalizationManager
    {
        public static string CurrentLanguageId { get; set; } = "en-US";
    }

    public readonly struct LocStr
    {
        private readonly string _text;
        public LocStr(string text) { _text = text; }
        public override string ToString() => _text;
        public static implicit operator LocStrFormatted(LocStr s) => new LocStrFormatted(s._text);
    }

    public readonly struct LocStrFormatted
    {
        private readonly string _text;
        public LocStrFormatted(string text) { _text = text; }
        public override string ToString() => _text ?? "";
    }
}

namespace Mafi.Core
{
    public abstract class Proto
    {
        public ID Id { get; }
        public Str Strings { get; }

        protected Proto(string id, string name)
        {
            Id = new ID(id);
            Strings = new Str(new LocStr(name));
        }

        public readonly struct ID
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
        }

        public readonly struct Str
        {
            public readonly LocStr Name;
            public Str(LocStr name) { Name = name; }
        }
    }
}

namespace Mafi.Core.Game
{
    /// <summary>The game's part in loading a mod: its own instances, then the mod's lifecycle in order.</summary>
    public static class ModLoader
    {
        public static DependencyResolver Load(IMod mod, ProtosDb protosDb)
        {
            mod.RegisterPrototypes(new ProtoRegistrator());
            var builder = new DependencyResolverBuilder();
            builder.RegisterInstance(protosDb);
            builder.RegisterInstance(new UiRoot());
            mod.RegisterDependencies(builder, protosDb, false);
            var resolver = builder.Build();
            mod.EarlyInit(resolver);
            mod.Initialize(resolver, false);
            return resolver;
        }
    }
}

namespace Mafi.Core.Mods
{
    public interface IConfig { }

    public interface IMod : IDisposable
    {
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }

    public class ModManifest
    {
        public string RootDirectoryPath { get; }
        public ModManifest(string rootDirectoryPath) { RootDirectoryPath = rootDirectoryPath; }
    }

    public class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) { }
    }
}

namespace Mafi.Core.Prototypes
{
    public class ProtoRegistrator { }

    public class ProtosDb
    {
        private readonly Lyst<Proto> _protos = new Lyst<Proto>();
        public void Add(params Proto[] protos) => _protos.AddRange(protos);
        public IEnumerable<T> All<T>() where T : Proto => _protos.OfType<T>();
    }
}

namespace Mafi.Core.Products
{
    public class ProductType
    {
        public bool Matches(ProductType other) => this == other;
    }

    public class ProductProto : Proto
    {
        public ProductType Type { get; protected set; } = new ProductType();
        public ProductProto(string id, string name) : base(id, name) { }
    }

    public class VirtualProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType();
        public VirtualProductProto(string id, string name) : base(id, name) { Type = ProductType; }
    }

    public class ProductQuantity
    {
        public ProductProto Product { get; }
        public Quantity Quantity { get; }
        public bool HideInUi { get; }

        public ProductQuantity(ProductProto product, int quantity, bool hideInUi = false)
        {
            Product = product;
            Quantity = new Quantity(quantity);
            HideInUi = hideInUi;
        }
    }
}

namespace Mafi.Core.Factory.Recipes
{
    public class RecipeProto : Proto
    {
        public Lyst<ProductQuantity> AllUserVisibleInputs { get; } = new Lyst<ProductQuantity>();
        public Lyst<ProductQuantity> AllUserVisibleOutputs { get; } = new Lyst<ProductQuantity>();
        public RecipeProto(string id, string name) : base(id, name) { }
    }
}

namespace Mafi.Core.Economy
{
    public class AssetValue
    {
        public Lyst<ProductQuantity> Products { get; } = new Lyst<ProductQuantity>();
    }
}

namespace Mafi.Core.Maintenance
{
    public class MaintenanceCosts
    {
        public PartialQuantity MaintenancePerMonth { get; set; }
    }
}

namespace Mafi.Core.Factory.Machines
{
    using Mafi.Core.Factory.Recipes;

    public class EntityCosts
    {
        public int Workers { get; set; }
        public MaintenanceCosts Maintenance { get; } = new MaintenanceCosts();
        public AssetValue BaseConstructionCost { get; } = new AssetValue();
    }

    public class MachineRecipeBinding
    {
        public RecipeProto Recipe { get; }
        public Duration Duration { get; }
        public int Multiplier { get; }

        public MachineRecipeBinding(RecipeProto recipe, Duration duration, int multiplier = 1)
        {
            Recipe = recipe;
            Duration = duration;
            Multiplier = multiplier;
        }

        public RecipeProto ToRecipeForUi() => Recipe;
    }

    public class MachineProto : Proto
    {
        public bool CannotBeBuiltByPlayer { get; set; }
        public Lyst<MachineRecipeBinding> RecipeBindings { get; } = new Lyst<MachineRecipeBinding>();
        public Lyst<RecipeProto> Recipes => new Lyst<RecipeProto>(RecipeBindings.Select(b => b.Recipe));
        public Electricity ConsumedPowerPerTick { get; set; }
        public Computing ComputingConsumed { get; set; }
        public EntityCosts Costs { get; } = new EntityCosts();
        public MachineProto(string id, string name) : base(id, name) { }
    }
}
