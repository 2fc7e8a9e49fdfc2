using UnityEngine;

namespace TrollTamerMod
{
    /// <summary>
    /// Sits on the welcome window's canvas: Esc closes the window, as its footer promises.
    /// </summary>
    public class TitleMessageWindow : MonoBehaviour
    {
        private void Update()
        {
            if (TitleMessage.IsOpen && Input.GetKeyDown(KeyCode.Escape)) TitleMessage.Close();
        }
    }
}
