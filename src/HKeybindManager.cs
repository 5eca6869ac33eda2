/*
 * Lets the player rebind named actions by clicking a UI button and then pressing a key, and saves
 * each choice in PlayerPrefs under "SDS_Keybind_" plus the action name. RegisterKeybind links a
 * name to its button and seeds the stored key. A click calls StartRegistering, which puts that
 * name into a waiting state. Update then takes the next key press and stores it, or, for a banned
 * key, restores the old label through CancelRegistering. Only one name waits at a time, with
 * currentlyRegistering and previousKey carrying that state between frames, while GetKeybind and
 * ResetToDefault read and overwrite the same preference keys.
 */
using FishNet.Object;
using FishNet.Managing;
using ScheduleOne.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using UnityEngine.Events;
using FishNet.Managing.Client;
using FishNet.Transporting;


namespace ScheduleDedicatedServerClientMod
{ 
    public class HKeybindManager : MonoBehaviour
    {
        /// <summary>
        /// StartRegistering, CancelRegistering and Update index this map directly, so a name must
        /// have gone through RegisterKeybind before it can be registered.
        /// </summary>
        private Dictionary<string, Button> keybindButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Name of the keybind waiting for a key press, or null when idle; Update does nothing
        /// while this is null.
        /// </summary>
        private string currentlyRegistering = null;
        /// <summary>
        /// Stored key at the moment registration began; it is used only to restore the label on
        /// cancel, where KeyCode.None shows as "None".
        /// </summary>
        private KeyCode previousKey;
        /// <summary>
        /// Keys that cancel instead of binding; this must be set before the first registration,
        /// because Update searches it with Array.IndexOf.
        /// </summary>
        private KeyCode[] bannedKeycodes;

        public void SetBannedKeycodes(KeyCode[] keycodes)
        {
            bannedKeycodes = keycodes;
        }

        public void RegisterKeybind(string name, Button button, KeyCode defaultKeybind = KeyCode.None)
        {
            // Registering the same name again replaces the stored button, while the click listener
            // below is added to whichever button was passed in.
            keybindButtons[name] = button;

            // Check if a keybind is saved, otherwise assign the default keybind
            string prefKey = $"SDS_Keybind_{name}";
            // A saved value wins over the default; with neither, nothing is stored, the label is
            // left as it was, and GetKeybind returns KeyCode.None.
            if (PlayerPrefs.HasKey(prefKey))
            {
                KeyCode savedKey = (KeyCode)PlayerPrefs.GetInt(prefKey);
                button.GetComponentInChildren<Text>().text = savedKey.ToString(); // Set text to saved keybind
            }
            else if (defaultKeybind != KeyCode.None)
            {
                // If no saved keybind, use the provided default keybind
                PlayerPrefs.SetInt(prefKey, (int)defaultKeybind);
                button.GetComponentInChildren<Text>().text = defaultKeybind.ToString(); // Set text to default keybind
            }

            // Add listener for when the button is clicked to start registering new key
            button.onClick.AddListener(() => StartRegistering(name));
        }


        void StartRegistering(string name)
        {
            if (currentlyRegistering != null)
            {
                CancelRegistering(); // Cancel the previous registration if one is ongoing
            }
            currentlyRegistering = name; // Set the name of the keybind being registered

            // Get the Button for the current keybind registration
            Button buttonToUpdate = keybindButtons[name];
            // Read from PlayerPrefs rather than from the label, so a cancel restores the stored
            // key even if the label showed something else.
            previousKey = PlayerPrefs.HasKey("SDS_Keybind_" + name) ? (KeyCode)PlayerPrefs.GetInt("SDS_Keybind_" + name) : KeyCode.None; 

            Debug.Log("previous is now " + previousKey.ToString());

            // Change the button text to "..." to indicate that it is waiting for input
            buttonToUpdate.GetComponentInChildren<Text>().text = "...";
        }

        public void CancelRegistering()
        {
            if (currentlyRegistering != null)
            {
                // Find the button associated with the currentlyRegistering keybind
                Button buttonToUpdate = keybindButtons[currentlyRegistering];

                // Revert the button text to the previously set key (before the user entered the "...")
                buttonToUpdate.GetComponentInChildren<Text>().text = previousKey != KeyCode.None ? previousKey.ToString() : "None"; // Reset text to the previous key
                
                Debug.Log("Cancelled, setting back to " + previousKey.ToString());

                currentlyRegistering = null;
            }
        }

        public KeyCode GetKeybind(string name)
        {
            string prefKey = $"SDS_Keybind_{name}";
            return PlayerPrefs.HasKey(prefKey) ? (KeyCode)PlayerPrefs.GetInt(prefKey) : KeyCode.None;
        }

        public void ResetToDefault(string name, KeyCode defaultKeybind)
        {
            string prefKey = $"SDS_Keybind_{name}";
            PlayerPrefs.SetInt(prefKey, (int)defaultKeybind);

            // Find the button associated with the keybind
            if(keybindButtons.TryGetValue(name, out Button buttonToUpdate)){

                buttonToUpdate.GetComponentInChildren<Text>().text = defaultKeybind.ToString();
            }
        }

        void Update()
        {
            if (currentlyRegistering != null)
            {
                // Scans every KeyCode value, including mouse and joystick buttons, and takes the
                // first one pressed this frame; if nothing is pressed, registration stays open for
                // the next frame.
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    if (Input.GetKeyDown(key))
                    {
                        // Example: with Escape in bannedKeycodes, pressing it calls
                        // CancelRegistering and the label returns to previousKey, while any other
                        // key is shown and stored at once.
                        if (Array.IndexOf(bannedKeycodes, key) == -1)
                        {
                            // Find the button associated with the currentlyRegistering keybind
                            Button buttonToUpdate = keybindButtons[currentlyRegistering];

                            // Update the button text to show the key bound
                            buttonToUpdate.GetComponentInChildren<Text>().text = key.ToString();

                            // Save keybind to player preferences
                            string prefKey = $"SDS_Keybind_{currentlyRegistering}";
                            PlayerPrefs.SetInt(prefKey, (int)key);
                            // Flushes to disk here, unlike the SetInt calls in RegisterKeybind and
                            // ResetToDefault.
                            PlayerPrefs.Save();
                        }
                        else
                        {
                            CancelRegistering();
                        }
                        
                        // Cleared in both branches, so at most one key is handled per
                        // registration.
                        currentlyRegistering = null; // Stop waiting for input after a key is pressed
                        break;
                    }
                }

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CancelRegistering();
                }
            }
        }
    }
}
