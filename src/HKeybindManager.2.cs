/*
 * Lets the player rebind named actions by clicking a UI button and then pressing a key. Each
 * choice is stored as an integer in PlayerPrefs under "SDS_Keybind_" plus the name.
 * RegisterKeybind links a button to a name and fills in its label. A click puts the manager into a
 * registering state, and Update then checks every KeyCode each frame until one is pressed. Only
 * one name registers at a time; currentlyRegistering tracks it, and previousKey keeps the old
 * binding so the label can be restored. GetKeybind and ResetToDefault read and write the same
 * keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleDedicatedServerClientMod.Repeat2 {
    public class HKeybindManager : MonoBehaviour {
        //button name, button
        private Dictionary<string, Button> keybindButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Name being rebound, or null when idle; Update does nothing while this is null.
        /// </summary>
        private string currentlyRegistering = null;
        private KeyCode previousKey = KeyCode.None;
        /// <summary>
        /// Keys that cannot be bound; pressing one cancels the rebind instead of storing it. Empty
        /// by default, so any key is accepted until SetBannedKeycodes is called.
        /// </summary>
        private KeyCode[] bannedKeycodes = new KeyCode[0];
        public void SetBannedKeycodes(KeyCode[] keycodes) {
            bannedKeycodes = keycodes;
        }
        public void RegisterKeybind(string name, Button button, KeyCode defaultKeybind = KeyCode.None) {
            keybindButtons[name] = button;
            string key = "SDS_Keybind_" + name;
            // A saved binding wins over the default; with neither, the button's label is left as
            // it was.
            if (PlayerPrefs.HasKey(key)) {
                KeyCode savedKeybind = (KeyCode)PlayerPrefs.GetInt(key);
                button.GetComponentInChildren<Text>().text = savedKeybind.ToString();
            } else if (defaultKeybind != KeyCode.None) {
                PlayerPrefs.SetInt(key, (int)defaultKeybind);
                button.GetComponentInChildren<Text>().text = defaultKeybind.ToString();
            }

            button.onClick.AddListener(() => StartRegistering(name));
        }

        private void StartRegistering(string name) {
            // Clicking a second button while one is pending restores the first one's label before
            // switching.
            if (currentlyRegistering != null) {
                CancelRegistering();
            }
            currentlyRegistering = name;
            Button button = keybindButtons[name];
            previousKey = PlayerPrefs.HasKey("SDS_Keybind_" + name) ? (KeyCode)PlayerPrefs.GetInt("SDS_Keybind_" + name) : KeyCode.None;
            Debug.Log("previous is now " + previousKey.ToString());
            button.GetComponentInChildren<Text>().text = "...";
        }

        public void CancelRegistering() {
            if (currentlyRegistering != null) {
                Button button = keybindButtons[currentlyRegistering];
                button.GetComponentInChildren<Text>().text = previousKey != KeyCode.None ? previousKey.ToString() : "None";
                Debug.Log("Cancelled, setting back to " + previousKey.ToString());
                currentlyRegistering = null;
            }
        }

        public KeyCode GetKeybind(string name) {
            string key = "SDS_Keybind_" + name;
            return PlayerPrefs.HasKey(key) ? (KeyCode)PlayerPrefs.GetInt(key) : KeyCode.None;
        }

        public void ResetToDefault(string name, KeyCode defaultKeybind) {
            string key = "SDS_Keybind_" + name;
            PlayerPrefs.SetInt(key, (int)defaultKeybind);

            if (keybindButtons.TryGetValue(name, out Button button)) {
                button.GetComponentInChildren<Text>().text = defaultKeybind.ToString();
            }
        }

        private void Update() {
            if (currentlyRegistering != null) {
                // Checks every KeyCode value each frame and takes the first pressed key in enum
                // order; the break stops one frame from storing several keys.
                foreach (KeyCode kcode in Enum.GetValues(typeof(KeyCode))) {
                    if (Input.GetKeyDown(kcode)) {
                        if (Array.IndexOf(bannedKeycodes, kcode) == -1) {
                            Button button = keybindButtons[currentlyRegistering];
                            button.GetComponentInChildren<Text>().text = kcode.ToString();

                            string key = "SDS_Keybind_" + currentlyRegistering;
                            PlayerPrefs.SetInt(key, (int)kcode);
                            // The binding is written to disk here; ResetToDefault and
                            // RegisterKeybind only set the value.
                            PlayerPrefs.Save();
                        }
                        else {
                            CancelRegistering();
                        }


                        // Cleared after either branch, so one key press ends registering whether
                        // the key was stored or refused.
                        currentlyRegistering = null;
                        break;
                    }
                }

                if (Input.GetKeyDown(KeyCode.Escape)) {
                    CancelRegistering();
                }
            }
        }
    }
}
