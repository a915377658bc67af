// Stand-in for the level editor (LevelCreator.DMEditor), written from the plug-in's calls.
using UnityEngine;

namespace LevelCreator
{
    // The editor's placement cursor: shown, hidden, moved each frame.
    public partial class DMEditor : MonoBehaviour
    {
        public static DMEditor Instance { get; private set; }

        public bool CursorVisible;
        public int CursorUpdates;

        private void Awake()
        {
            Instance = this;
        }

        public void ShowCursor()
        {
            CursorVisible = true;
        }

        public void HideCursor()
        {
            CursorVisible = false;
        }

        public void UpdateCursor()
        {
            CursorUpdates++;
        }
    }
}
