using System;
using System.Linq;
using FactoryManager;
using FactoryManager.UI;
using Mafi;
using Mafi.Core;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

// The mod's static runtime, controller and translations are shared, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FactoryManager.Tests;

/// <summary>The game's part in the tests: the example's world, loaded as the game loads the mod.</summary>
internal static class Host
{
    public static DependencyResolver Load(ProtosDb protos, string language = "en-US")
    {
        LocalizationManager.CurrentLanguageId = language;
        return ModLoader.Load(new FactoryManagerMod(new ModManifest(AppContext.BaseDirectory)), protos);
    }

    public static FactoryManagerWindow OpenWindow(ProtosDb protos = null, string language = "en-US")
    {
        Load(protos ?? Program.CreateWorld(), language);
        Input.RunFrame(KeyCode.LeftControl, KeyCode.F);
        return FactoryManagerWindow.Controller.Instance.Window;
    }

    public static T Find<T>(this UiComponent root, string text) where T : UiComponent =>
        root.All().OfType<T>().First(c => c.Display == text);

    /// <summary>A machine named by its id that makes one output from one input each second.</summary>
    public static MachineProto MadeFrom(ProductProto output, ProductProto input, string machineId = null)
    {
        var id = machineId ?? "Make" + output.Id.Value;
        return Program.Machine(id, id, 60, 0, 1, 0, Program.Recipe(id, new[] { (input, 1) }, (output, 1)));
    }

    public static T Get<T>(this ProtosDb protos, string id) where T : Proto =>
        protos.All<T>().Single(p => p.Id.Value == id);
}
