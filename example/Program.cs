// Plays the game's part and no more: it fills the protos, loads the mod as the game would, presses
// Ctrl+F for one frame, clicks the first product in the window's list and prints the window.
using System;
using System.Linq;
using FactoryManager;
using FactoryManager.UI;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

public static class Program
{
    /// <summary>The game language is the first argument, else en-US.</summary>
    public static void Main(string[] args)
    {
        LocalizationManager.CurrentLanguageId = args.Length > 0 ? args[0] : "en-US";
        ModLoader.Load(new FactoryManagerMod(new ModManifest(AppContext.BaseDirectory)), CreateWorld());
        Input.RunFrame(KeyCode.LeftControl, KeyCode.F);
        var window = FactoryManagerWindow.Controller.Instance.Window;
        window.All().OfType<ButtonIconText>().First().Click();
        Console.Write(window.Print());
    }

    /// <summary>
    /// Iron ore and coal are raw; iron is made by two machines by different recipes; steel is made
    /// from iron with slag as a by-product.
    /// </summary>
    public static ProtosDb CreateWorld()
    {
        var ore = new ProductProto("IronOre", "Iron Ore");
        var coal = new ProductProto("Coal", "Coal");
        var iron = new ProductProto("Iron", "Iron");
        var steel = new ProductProto("Steel", "Steel");
        var slag = new ProductProto("Slag", "Slag");

        var blastFurnace = Machine("BlastFurnace", "Blast Furnace", 40, 0, 4, 0,
            Recipe("IronSmelting", new[] { (ore, 2), (coal, 1) }, (iron, 2)));
        blastFurnace.Costs.BaseConstructionCost.Products.Add(new ProductQuantity(steel, 20));
        var arcFurnace = Machine("ArcFurnace", "Arc Furnace", 20, 500, 2, 1.5f,
            Recipe("IronArcSmelting", new[] { (ore, 1) }, (iron, 1)));
        var converter = Machine("Converter", "Oxygen Converter", 60, 200, 6, 2f,
            Recipe("SteelMaking", new[] { (iron, 2) }, (steel, 1), (slag, 1)));

        var protos = new ProtosDb();
        protos.Add(ore, coal, iron, steel, slag, blastFurnace, arcFurnace, converter);
        return protos;
    }

    public static RecipeProto Recipe(string id, (ProductProto, int)[] inputs, params (ProductProto, int)[] outputs)
    {
        var recipe = new RecipeProto(id, id);
        recipe.AllUserVisibleInputs.AddRange(inputs.Select(p => new ProductQuantity(p.Item1, p.Item2)));
        recipe.AllUserVisibleOutputs.AddRange(outputs.Select(p => new ProductQuantity(p.Item1, p.Item2)));
        return recipe;
    }

    public static MachineProto Machine(string id, string name, int ticks, int power, int workers, float maintenance,
        RecipeProto recipe)
    {
        var machine = new MachineProto(id, name) { ConsumedPowerPerTick = new Electricity(power) };
        machine.Costs.Workers = workers;
        machine.Costs.Maintenance.MaintenancePerMonth = new PartialQuantity(maintenance);
        machine.RecipeBindings.Add(new MachineRecipeBinding(recipe, new Duration(ticks)));
        return machine;
    }
}
