/*
 * Serves as the mod's entry point. RegisterDependencies registers FactoryPlan in the dependency
 * builder. Initialize then loads translations from the mod folder, resolves the window controller
 * so its constructor loads the product database and publishes Controller.Instance, and finally
 * starts the Ctrl+F runtime. An exception in any of those steps is logged with its message and not
 * rethrown.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Collections;
using FactoryManager.Data;
using FactoryManager.UI;

namespace FactoryManager
{
    public sealed class FactoryManagerMod : IMod
    {
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig { get; }
        public Option<IConfig> ModConfig => Option<IConfig>.None;
        public bool IsUiOnly => false;

        public FactoryManagerMod(ModManifest manifest)
        {
            Manifest = manifest;
            JsonConfig = new ModJsonConfig(this);
        }

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
        {
            // FactoryPlan 注册为全局单例
            depBuilder.RegisterDependency<FactoryPlan>().AsSelf();
        }

        public void EarlyInit(DependencyResolver resolver)
        {
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            // Resolving the controller is what assigns Controller.Instance, and the runtime
            // started next reads that instance when Ctrl+F is pressed.
            try
            {
                // 初始化多语言支持
                ModTranslation.Initialize(Manifest.RootDirectoryPath);
                
                // 解析 Controller 单例（由 DI 自动构造）
                resolver.Resolve<FactoryManagerWindow.Controller>();
                
                // 启动快捷键运行时（Ctrl+F）
                FactoryManagerRuntime.Start();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, so a failure part way through leaves the
                // later steps, such as starting the runtime, undone.
                Log.Error($"[FactoryManager] 初始化失败: {ex.Message}");
            }
        }

        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
        }

        public void Dispose()
        {
        }
    }
}
