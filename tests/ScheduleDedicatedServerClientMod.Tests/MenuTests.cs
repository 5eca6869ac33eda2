/*
 * Drives the mod's in-game UI through real clicks, key presses and frames. It checks that startup
 * runs once and that the updater switches off when the mod is loaded by HModding. It checks that
 * the main-menu button and the per-page register toggles stay in sync with PlayerPrefs across a
 * scene reload. It covers opening, closing and tab fades of the server menu, settings toggles, the
 * show and hide fade race, and the name lookup and search filters. It also covers key rebinding
 * with cancel and banned keys, and plugin object lookup by path and unloading.
 */
using Doorstop;
using ScheduleOne.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>
    /// Relies on the mod having already started once when the game booted, so its log file already
    /// holds the startup lines when the test reads it.
    /// </summary>
    public class StartTests : GameTest
    {
        [Fact]
        public void StartPatchesOnceAndBuildsTheMenu()
        {
            using var main = OnMainThread();
            string log = File.ReadAllText(Entrypoint.HLogger.path);
            Assert.Contains("Harmony patches initialized.", log);
            Assert.Contains("Dalvira Client Mod started.", log);
            // No line of the startup log may contain FAILED, so every patch and start step must
            // have succeeded.
            Assert.DoesNotContain("FAILED", log);
            Assert.NotNull(Menu);
            Assert.NotNull(FishNet.InstanceFinder.TransportManager.Transport.GetComponent<FishNet.Transporting.Tugboat.Tugboat>());

            // A second Start must do nothing: after five frames the log is unchanged and exactly
            // one server menu exists.
            Entrypoint.Start();
            Frames(5);
            Assert.Equal(log, File.ReadAllText(Entrypoint.HLogger.path));
            Assert.Single(Object.FindObjectsOfType<DalviraServerMenu>());
        }

        [Fact]
        public void HModdingStartTurnsTheUpdaterOff()
        {
            using var main = OnMainThread();
            // StartHModding leaves LoadedByHModding set, so the finally block puts it back to
            // false through reflection so that updater tests elsewhere see the normal path.
            var loadedBy = typeof(Entrypoint).GetProperty(nameof(Entrypoint.LoadedByHModding));
            try
            {
                Entrypoint.StartHModding();
                // The mod has already started, so the HModding entry only logs that it is already
                // started.
                Assert.Contains("Already started", File.ReadAllText(Entrypoint.HLogger.path));
                // The updater is created after the HModding start, so on its first frames it logs
                // that self-update is disabled and never builds an update menu.
                var updater = new GameObject("Updater").AddComponent<ModUpdater>();
                Frames(2);
                Assert.Contains("[Log] SDSUpdate: Started by HModding, self-updater disabled.", Printed);
                Assert.Null(updater.updateMenu);
            }
            finally { loadedBy.SetValue(null, false); }
        }
    }

    public class MainMenuTests : GameTest
    {
        /// <summary>
        /// Both the Continue and NewGame pages carry their own cloned register toggle, found under
        /// the page by the clone's name.
        /// </summary>
        static Toggle RegisterToggle(string page) => GameObject.Find("MainMenu").transform.Find(page + "/ServerlistToggle(Clone)").GetComponent<Toggle>();

        [Fact]
        public void ButtonAndRegisterOnlineToggles()
        {
            using var main = OnMainThread();
            GameObject button = GameObject.Find("DalviraButton");
            Assert.Equal("Join a dedicated server", button.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            // The button must be inserted as the second child of its parent.
            Assert.Same(button.transform, button.transform.parent.GetChild(1));

            // Changing one page's toggle updates the other page's toggle, the static flag and the
            // saved preference, so all four agree.
            RegisterToggle("Continue").isOn = true;
            Assert.True(RegisterToggle("NewGame").isOn);
            Assert.True(DalviraServerMenu.registerOnline);
            Assert.Equal(1, PlayerPrefs.GetInt("SDS_RegisterOnline"));

            // Reloading the menu scene rebuilds the UI. The checks show the button is not added
            // twice and the toggle comes back on from the saved preference.
            SceneManager.LoadScene("Menu");
            Assert.True(EngineLoop.RunUntil(() => GameObject.Find("DalviraButton") != null));
            Frames(10);
            Assert.Single(GameObject.Find("Panel").GetComponentsInChildren<Button>(true), b => b.name == "DalviraButton");
            Assert.True(RegisterToggle("NewGame").isOn);
            // Switching it off from the other page mirrors back to Continue and also leaves the
            // preference off for later tests.
            RegisterToggle("NewGame").isOn = false;
            Assert.False(RegisterToggle("Continue").isOn);
            Assert.False(DalviraServerMenu.registerOnline);
        }
    }

    public class ServerMenuTests : GameTest
    {
        [Fact]
        public void OpenCloseTabsLinksAndSettings()
        {
            using var main = OnMainThread();
            GameObject.Find("DalviraButton").GetComponent<Button>().Click();
            // The menu fades in over frames, so the test waits until its alpha reaches 1 before
            // pressing keys.
            Assert.True(EngineLoop.RunUntil(() => Alpha(Menu) >= 1f));
            // Escape closes the menu, and F9, the default server-menu key, opens it again.
            Press(KeyCode.Escape);
            Assert.False(DalviraServerMenu.IsShown);
            Press(KeyCode.F9);
            Assert.True(DalviraServerMenu.IsShown);

            GameObject tabs = Named("Tabs");
            tabs.transform.Find("Settings").GetComponent<Button>().Click();
            // Tabs cross-fade: the chosen page reaches full alpha while Servers fades to zero. The
            // active tab's button is made non-interactable, while the others stay clickable.
            Assert.True(EngineLoop.RunUntil(() => Alpha(Page("Settings")) >= 1f && Alpha(Page("Servers")) <= 0f));
            Assert.False(tabs.transform.Find("Settings").GetComponent<Button>().interactable);
            Assert.True(tabs.transform.Find("Servers").GetComponent<Button>().interactable);
            Assert.Equal("Changelog v1.0.0", Named("Changelog").transform.Find("Title").GetComponent<Text>().text);
            Assert.StartsWith("1.0.0", Named("Changelog").GetComponentInChildren<ScrollRect>().GetComponentInChildren<Text>().text);

            // Both buttons open external pages through OpenURL, which this environment records in
            // Printed instead of launching a browser.
            tabs.transform.Find("OnlineServerlist").GetComponent<Button>().Click();
            Named("RentAServerBtn").GetComponent<Button>().Click();
            Assert.Contains("[OpenURL] https://serverlist.example", Printed);
            Assert.Contains("[OpenURL] https://draderio.com/schedule", Printed);

            Named("HideDalviraAd").GetComponentInChildren<Toggle>().isOn = true;
            // Hiding the ad deactivates the logo. Each toggle saves 1 under its own key, and both
            // are switched back off so other tests see the defaults.
            Assert.False(Named("Logo").activeSelf);
            Named("ErrorsInChat").GetComponentInChildren<Toggle>().isOn = true;
            Assert.True(DalviraServerMenu.ErrorsInChat);
            Assert.Equal((1, 1), (PlayerPrefs.GetInt("SDS_DalviraAd"), PlayerPrefs.GetInt("SDS_ErrorsInChat")));
            Named("HideDalviraAd").GetComponentInChildren<Toggle>().isOn = false;
            Named("ErrorsInChat").GetComponentInChildren<Toggle>().isOn = false;

            Press(KeyCode.F9);
            Assert.False(DalviraServerMenu.IsShown);
        }

        [Fact]
        public void ShowCancelledByHideEndsHidden()
        {
            using var main = OnMainThread();
            var group = new GameObject("Panel").AddComponent<CanvasGroup>();
            group.alpha = 0f;
            // Hiding two frames into a show fade must win. After the hide finishes and 20 more
            // frames pass, the panel is still at alpha 0 and blocks no raycasts, so the
            // interrupted show never resumes.
            DalviraServerMenu.ShowUI(group);
            Frames(2);
            DalviraServerMenu.HideUI(group);
            Assert.True(EngineLoop.RunUntil(() => group.alpha <= 0f && !group.interactable));
            Frames(20);
            Assert.Equal(0f, group.alpha);
            Assert.False(group.blocksRaycasts);
        }

        [Fact]
        public void FindGOByNameSearchesDepthFirstBelowTheParent()
        {
            using var main = OnMainThread();
            // The parent itself is never a match, so searching Tabs for "Tabs" gives null. When
            // two objects share a name, the first one reached wins: under Menu, "Servers" resolves
            // to the tab button, not the page.
            Assert.Same(Page("Servers"), DalviraServerMenu.FindGOByName(Named("Pages"), "Servers"));
            Assert.Equal("Tabs", DalviraServerMenu.FindGOByName(Menu, "Servers").transform.parent.name);
            Assert.Null(DalviraServerMenu.FindGOByName(Named("Tabs"), "Tabs"));
            Assert.Null(DalviraServerMenu.FindGOByName(Menu, "Nothing"));
        }

        [Fact]
        public void SearchFiltersByNameAndSelfHosted()
        {
            using var main = OnMainThread();
            GameObject content = DalviraServerMenu.FindGOByName(Page("Servers"), "Content");
            // Entries are counted with GetComponentsInChildren, which skips inactive objects, so
            // the asserts count only visible entries. Skip(1) drops Content itself.
            foreach (Transform child in content.transform) Object.Destroy(child.gameObject);
            foreach (string name in new[] { "Alpha City", "Beta Town", "Bob's game (steam)" })
                new GameObject(name, typeof(RectTransform)).transform.SetParent(content.transform);
            InputField search = DalviraServerMenu.FindGOByName(Page("Servers"), "Searchbar").GetComponent<InputField>();
            // Matching ignores case: "ALPHA" keeps only Alpha City.
            search.text = "ALPHA";
            Assert.Equal(new[] { "Alpha City" }, content.GetComponentsInChildren<Transform>().Skip(1).Select(t => t.name));
            search.text = "";
            // With self-hosted servers hidden and an empty search, the "(steam)" entry is dropped,
            // leaving 2. The filter is rerun by hand after the flag changes.
            DalviraServerMenu.Instance.ShowSelfHosted = false;
            DalviraServerMenu.Instance.UpdateServerSearch();
            Assert.Equal(2, content.GetComponentsInChildren<Transform>().Length - 1);
            // "steam" matches only the hidden self-hosted entry, so no entries remain and the
            // empty-list text is shown.
            search.text = "steam";
            Assert.Equal("No servers found.", DalviraServerMenu.FindGOByName(Page("Servers"), "NoServersText").GetComponent<Text>().text);
            DalviraServerMenu.Instance.ShowSelfHosted = true;
            search.text = "";

            GameObject recent = DalviraServerMenu.FindGOByName(Page("RecentServers"), "Content");
            GameObject noHistory = DalviraServerMenu.FindGOByName(Page("RecentServers"), "NoServersText");
            foreach (Transform child in recent.transform) Object.Destroy(child.gameObject);
            // Recent servers are named by their address and port, so a partial address like "10.0"
            // still matches and the empty-history text stays hidden.
            new GameObject("10.0.0.1:38465", typeof(RectTransform)).transform.SetParent(recent.transform);
            InputField historySearch = DalviraServerMenu.FindGOByName(Page("RecentServers"), "Searchbar").GetComponent<InputField>();
            historySearch.text = "10.0";
            Assert.False(noHistory.activeSelf);
            historySearch.text = "nope";
            Assert.Equal("No recent servers found.", noHistory.GetComponent<Text>().text);
            historySearch.text = "";
        }
    }

    public class KeybindTests : GameTest
    {
        /// <summary>
        /// Each keybind row holds one button whose text shows the bound key.
        /// </summary>
        static Button KeyButton(string setting) => Named(setting).GetComponentInChildren<Button>();

        [Fact]
        public void RebindKeepCancelAndUse()
        {
            using var main = OnMainThread();
            KeyButton("ServerMenuKeybind").Click();
            // Clicking starts listening, shown as "...". The next key pressed becomes the binding
            // and is saved under SDS_Keybind_ followed by the action name.
            Assert.Equal("...", KeyButton("ServerMenuKeybind").GetComponentInChildren<Text>().text);
            Press(KeyCode.K);
            Assert.Equal("K", KeyButton("ServerMenuKeybind").GetComponentInChildren<Text>().text);
            Assert.Equal((int)KeyCode.K, PlayerPrefs.GetInt("SDS_Keybind_servermenu"));
            Press(KeyCode.K);
            Assert.True(DalviraServerMenu.IsShown);
            Press(KeyCode.K);
            Assert.False(DalviraServerMenu.IsShown);

            KeyButton("ServerMenuKeybind").Click();
            // Escape while listening cancels and keeps K. Resetting to F9 afterwards restores the
            // default for other tests.
            Press(KeyCode.Escape);
            Assert.Equal("K", KeyButton("ServerMenuKeybind").GetComponentInChildren<Text>().text);
            Assert.Equal((int)KeyCode.K, PlayerPrefs.GetInt("SDS_Keybind_servermenu"));
            DalviraServerMenu.kb.ResetToDefault("servermenu", KeyCode.F9);
        }

        [Fact]
        public void BannedKeyCancelsAndEndsRegistering()
        {
            using var main = OnMainThread();
            // Q is banned in addition to Escape. The finally block restores the Escape-only list.
            DalviraServerMenu.kb.SetBannedKeycodes(new[] { KeyCode.Escape, KeyCode.Q });
            try
            {
                KeyButton("TextChatKeybind").Click();
                // A banned key cancels listening and keeps Return. Because listening has ended,
                // the following B press is not taken as a binding, and the saved value stays
                // Return.
                Press(KeyCode.Q);
                Assert.Equal("Return", KeyButton("TextChatKeybind").GetComponentInChildren<Text>().text);
                Press(KeyCode.B);
                Assert.Equal((int)KeyCode.Return, PlayerPrefs.GetInt("SDS_Keybind_textchat"));
            }
            finally { DalviraServerMenu.kb.SetBannedKeycodes(new[] { KeyCode.Escape }); }
        }
    }

    public class PluginLookupTests : GameTest
    {
        [Fact]
        public void FindObjectsByPathAndUnload()
        {
            using var main = OnMainThread();
            // Path segments are either names or numeric child indices: index 1 under Panel
            // resolves to the mod's button. A path can start from a non-root object or an index,
            // and inactive objects are found too, as NewGame shows.
            Assert.Equal("DalviraButton", PluginAPIExtensions.FindGameObject("MainMenu/Home/Bank/Panel/1").name);
            Assert.Equal("Continue", PluginAPIExtensions.FindGameObject("Panel/Continue").name);
            Assert.Equal("NewGame", PluginAPIExtensions.FindGameObject("0/NewGame").name);
            Assert.False(PluginAPIExtensions.FindGameObject("MainMenu/NewGame").activeSelf);
            Assert.Null(PluginAPIExtensions.FindGameObject("MainMenu/Nope"));
            // A missing name logs which name was not found under which parent and returns null. An
            // index past the last child also gives null.
            Assert.Contains("[Log] [PluginAPI] Could not find child named 'Nope' under 'MainMenu'", Printed);
            Assert.Null(PluginAPIExtensions.FindGameObject("MainMenu/9"));

            var spawned = new GameObject("SDSObject_crate");
            // Plugin-spawned objects are tracked in InstantiatedObjects by group and can be found
            // by name alone. UnloadEverything destroys them in the same frame, since Unity's ==
            // null is already true, and empties the dictionary.
            PluginClientAPI.InstantiatedObjects["crates"] = new List<GameObject> { spawned };
            Assert.Same(spawned, PluginAPIExtensions.FindGameObject("SDSObject_crate"));
            PluginClientAPI.UnloadEverything();
            Assert.True(spawned == null);
            Assert.Empty(PluginClientAPI.InstantiatedObjects);
        }
    }
}
