/*
 * Creates a single persistent GameObject that carries the Ctrl+F poller component. Later calls to
 * Start return early because the static reference is already set.
 */
using System;
using UnityEngine;

namespace FactoryManager
{
    /// <summary>
    /// 独立的 Runtime GameObject 宿主，不依赖游戏 UiManager。
    /// </summary>
    internal static class FactoryManagerRuntime
    {
        private static GameObject? s_gameObject;

        public static void Start()
        {
            if (s_gameObject != null)
            {
                return;
            }

            s_gameObject = new GameObject("FactoryManager_Runtime");
            // DontDestroyOnLoad keeps the poller alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(s_gameObject);
            s_gameObject.AddComponent<FactoryManagerKeybindPoller>();
        }
    }
}
