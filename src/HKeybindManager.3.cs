/*
 * Lets a player rebind named keys through UI buttons and stores each binding in PlayerPrefs under
 * SDS_Keybind_ plus the name. RegisterKeybind links a name to a button and shows the saved or
 * default key on it. Clicking the button starts a capture, and Update then takes the first key
 * pressed in a frame. That key is saved unless it is in the banned list, in which case the
 * previous label comes back. Only one name is captured at a time, tracked by currentlyRegistering
 * and previousKey. SetBannedKeycodes must be called before any capture, because Update searches
 * that array with Array.IndexOf, which throws on null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleDedicatedServerClientMod.Repeat3
{
    public class HKeybindManager : MonoBehaviour
    {
        public void SetBannedKeycodes(KeyCode[] keycodes)
        {
            bannedKeycodes = keycodes;
        }

        private Dictionary<string, Button> keybindButtons = new();
        private string currentlyRegistering;
        private KeyCode previousKey;
        private KeyCode[] bannedKeycodes;
        public void RegisterKeybind(string name, Button button, KeyCode defaultKeybind = KeyCode.None)
        {
            // Registering a name again replaces the stored button for it.
            keybindButtons[name] = button;

            string playerPrefKey = $"SDS_Keybind_{name}";
            if (PlayerPrefs.HasKey(playerPrefKey))
            {
                KeyCode savedKey = (KeyCode)PlayerPrefs.GetInt(playerPrefKey);
                button.GetComponentInChildren<Text>().text = savedKey.ToString();
            }
            else if (defaultKeybind != KeyCode.None) 
            {
                PlayerPrefs.SetInt(playerPrefKey, (int)defaultKeybind);
                button.GetComponentInChildren<Text>().text = defaultKeybind.ToString();
            }

            button.onClick.AddListener(() => StartRegistering(name));
        }

        private void StartRegistering(string name)
        {
            // Starting a capture while another is running first restores the other button's label,
            // so only one button shows "..." at a time.
            if (currentlyRegistering != null)
            {
                CancelRegistering();
            }

            currentlyRegistering = name;
            Button button = keybindButtons[name];
            // previousKey is what CancelRegistering puts back if the capture is abandoned, and
            // None is shown as "None".
            previousKey = PlayerPrefs.HasKey($"SDS_Keybind_{name}")
                ? (KeyCode)PlayerPrefs.GetInt($"SDS_Keybind_{name}")
                : KeyCode.None;
            Debug.Log("previous is now " + previousKey.ToString());
            button.GetComponentInChildren<Text>().text = "...";
        }

        public void CancelRegistering()
        {
            if (currentlyRegistering != null)
            {
                Button button = keybindButtons[currentlyRegistering];
                button.GetComponentInChildren<Text>().text = previousKey != KeyCode.None ? previousKey.ToString() : "None";
                Debug.Log("Cancelled, setting back to " + previousKey.ToString());
                currentlyRegistering = null;
            }
        }

        public KeyCode GetKeybind(string name)
        {
            string playerPrefKey = $"SDS_Keybind_{name}";
            // Returns None for a name never saved, including one registered without a default.
            return PlayerPrefs.HasKey(playerPrefKey)
                ? (KeyCode)PlayerPrefs.GetInt(playerPrefKey)
                : KeyCode.None;
        }

        public void ResetToDefault(string name, KeyCode defaultKeybind)
        {
            string playerPrefKey = $"SDS_Keybind_{name}";
            // Neither this method nor RegisterKeybind calls PlayerPrefs.Save; only Update does.
            PlayerPrefs.SetInt(playerPrefKey, (int)defaultKeybind);

            // Works for names that were never registered: the value is still stored, and only the
            // label update is skipped.
            if (keybindButtons.TryGetValue(name, out Button button))
            {
                button.GetComponentInChildren<Text>().text = defaultKeybind.ToString();
            }
        }

        private void Update()
        {
            if (currentlyRegistering != null)
            {
                // Scans every KeyCode value each frame while capturing; the first one pressed this
                // frame wins, and the loop stops there.
                foreach (KeyCode keycode in Enum.GetValues(typeof(KeyCode)))
                {
                    if (Input.GetKeyDown(keycode))
                    {
                        // A banned key abandons the capture and restores the previous label
                        // instead of saving anything.
                        if (Array.IndexOf(bannedKeycodes, keycode) == -1)
                        {
                            Button button = keybindButtons[currentlyRegistering];
                            button.GetComponentInChildren<Text>().text = keycode.ToString();

                            string playerPrefKey = $"SDS_Keybind_{currentlyRegistering}";
                            PlayerPrefs.SetInt(playerPrefKey, (int)keycode);
                            PlayerPrefs.Save();
                        }
                        else
                        {
                            CancelRegistering();
                        }

                        // Cleared on both branches, so a capture ends after any single keypress.
                        currentlyRegistering = null;
                        break;
                    }
                }

                // Cancel registering with Escape
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CancelRegistering();
                }
            }
        }
    }
}
