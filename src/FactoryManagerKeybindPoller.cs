/*
 * Polls every frame for Ctrl+F with either Control key held and, once the controller singleton has
 * been constructed, toggles the Factory Manager window.
 */
using FactoryManager.UI;
using UnityEngine;

namespace FactoryManager
{
    /// <summary>
    /// Ctrl+F 快捷键轮询器，挂接到 FactoryManagerRuntime GameObject 上。
    /// 通过 Input.GetKeyDown 轮询实现。
    /// </summary>
    public class FactoryManagerKeybindPoller : MonoBehaviour
    {
        private void Update()
        {
            // Ctrl+F (KeyCode 102 = F)
            if (Input.GetKeyDown(KeyCode.F) && 
                (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                // Instance stays null until dependency injection builds the controller, so a
                // keypress before then does nothing.
                var controller = FactoryManagerWindow.Controller.Instance;
                if (controller != null)
                {
                    controller.ToggleWindow();
                }
            }
        }
    }
}
