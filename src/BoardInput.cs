/*
 * Each frame, reads keyboard shortcuts, then turns the pointer's screen position into a board node
 * index. That index goes to the controller as the hover, and as a move on a press. Hover is
 * cleared to -1 off the play screen or while a result shows, and a pointer over UI gives no node.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Solnorel
{
    /// <summary>
    /// Translates pointer input into board node hover and moves, and keeps the keyboard
    /// bindings (R restart, U/Z undo, H hint, N next level, M mute, 1-9 level select when
    /// unlocked).
    /// </summary>
    public class BoardInput : MonoBehaviour
    {
        public GameController controller;
        public BoardView board;
        public Camera worldCamera;

        void Awake()
        {
            if (controller == null) controller = FindFirstObjectByType<GameController>();
            if (board == null) board = FindFirstObjectByType<BoardView>();
            if (worldCamera == null) worldCamera = Camera.main;
        }

        void Update()
        {
            if (controller == null || board == null) return;
            // Keys run before the result check, so N can advance from a won result that is still
            // shown.
            Keys();
            if (controller.Screen != GameScreen.Play || controller.ResultVisible)
            {
                controller.SetHover(-1);
                return;
            }
            var pointer = Pointer.current;
            if (pointer == null || worldCamera == null) return;
            Vector2 screen = pointer.position.ReadValue();
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            var node = -1;
            if (!overUi)
            {
                // The depth is the camera's distance to the z = 0 plane when it faces along +z; a
                // camera at z = -10 gives depth 10.
                var world = worldCamera.ScreenToWorldPoint(new Vector3(screen.x, screen.y,
                    -worldCamera.transform.position.z));
                node = board.NodeAt(world);
            }
            controller.SetHover(node);
            // A move needs a fresh press, no UI under the pointer, and a real node, since -1 means
            // none.
            if (!overUi && pointer.press.wasPressedThisFrame && node >= 0)
                controller.MoveTo(node);
        }

        void Keys()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (controller.Screen != GameScreen.Play) return;
            if (keyboard.rKey.wasPressedThisFrame) controller.Restart();
            if (keyboard.uKey.wasPressedThisFrame || keyboard.zKey.wasPressedThisFrame) controller.Undo();
            if (keyboard.hKey.wasPressedThisFrame) controller.ShowHint();
            if (keyboard.nKey.wasPressedThisFrame && controller.Status == GameStatus.Won && !controller.IsLastLevel) controller.PlayNext();
            if (keyboard.mKey.wasPressedThisFrame) Sfx.Enabled = !Sfx.Enabled;
            if (controller.unlockAll || Application.isEditor)
            {
                // Digit1 + i covers keys 1 to 9, so key 3 plays index 2. Indices past LevelCount
                // are ignored, and setting unlockAll keeps this working outside the editor.
                for (int i = 0; i < 9; i++)
                    if (keyboard[Key.Digit1 + i].wasPressedThisFrame && i < controller.LevelCount)
                    { controller.unlockAll = true; controller.Play(i); }
            }
        }
    }
}
