// Stand-in for the school game's script DefaultSettingsScript: writes the school's default settings once.
using UnityEngine;

public class DefaultSettingsScript : MonoBehaviour
{
    void Start()
    {
        if (PlayerPrefs.HasKey("OptionsSet")) return;
        PlayerPrefs.SetFloat("MouseSensitivity", 0.5f);
        PlayerPrefs.SetInt("OptionsSet", 1);
    }
}
