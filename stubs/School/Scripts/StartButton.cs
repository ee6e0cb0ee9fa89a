// Stand-in for the school game's script StartButton (and its StartMode): starts the school in story or endless mode.
using UnityEngine;
using UnityEngine.SceneManagement;

public enum StartMode
{
    Story,
    Endless
}

public class StartButton : MonoBehaviour
{
    public StartMode currentMode;

    public void StartGame()
    {
        PlayerPrefs.SetString("CurrentMode", currentMode == StartMode.Endless ? "endless" : "story");
        SceneManager.LoadSceneAsync("School");
    }
}
