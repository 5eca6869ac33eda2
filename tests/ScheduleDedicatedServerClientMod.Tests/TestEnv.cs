using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>A fresh engine state for each test: its own prefs file, an empty scene, the main-thread loop installed.</summary>
    public abstract class TestEnv : IDisposable
    {
        protected readonly string Dir = Directory.CreateTempSubdirectory("sds-test").FullName;
        protected readonly List<string> Printed = new List<string>();

        protected TestEnv()
        {
            using var main = OnMainThread();
            PlayerPrefs.FilePath = Path.Combine(Dir, "playerprefs.json");
            PlayerPrefs.Reload();
            Application.Print = line => { lock (Printed) Printed.Add(line); };
            SceneManager.LoadScene("Test");
        }

        public virtual void Dispose()
        {
            SceneManager.LoadScene("Test");
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Makes this thread the game's main thread until disposed: the mod's async code resumes on
        /// the loop that Frames pumps. The runner's own context comes back at the end of the test,
        /// so the runner's continuations don't wait on the game's loop.
        /// </summary>
        protected static IDisposable OnMainThread()
        {
            SynchronizationContext runner = SynchronizationContext.Current;
            EngineLoop.Install();
            return new Restore(runner);
        }

        sealed class Restore : IDisposable
        {
            readonly SynchronizationContext runner;
            public Restore(SynchronizationContext runner) { this.runner = runner; }
            public void Dispose() => SynchronizationContext.SetSynchronizationContext(runner);
        }
    }
}

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>
    /// The game stand-in booted once for the whole run, as the loader starts the mod: later tests
    /// get a fresh Menu scene, the shared prefs, and the server menu hidden.
    /// </summary>
    public abstract class GameTest : TestEnv
    {
        static readonly string SharedPrefs = Path.Combine(Path.GetTempPath(), "sds-game-prefs-" + Environment.ProcessId + ".json");

        protected GameTest()
        {
            // The booted mod keeps what it read from the prefs (keybinds, toggles), so the game's
            // tests share one prefs file, as one game install does.
            using var main = OnMainThread();
            PlayerPrefs.FilePath = SharedPrefs;
            PlayerPrefs.Reload();
            Game.GameBoot.Start();
            Assert.True(EngineLoop.RunUntil(() => DalviraServerMenu.Instance != null && DalviraServerMenu.kb != null));
            SceneManager.LoadScene("Menu");
            Assert.True(EngineLoop.RunUntil(() => GameObject.Find("DalviraButton") != null));
            // What an earlier test left running (a disconnect's clean-up, a load) ends first.
            EngineLoop.RunUntil(() => !ScheduleOne.UI.LoadingScreen.Instance.IsOpen && !ScheduleOne.Persistence.LoadManager.Instance.IsLoading, 15);
            EngineLoop.RunFor(0.3f);
            ScheduleOne.Persistence.LoadManager.Instance.IsGameLoaded = false;
            ServerHistory.ClearHistory();
            if (ScheduleOne.UI.PauseMenu.Instance.IsPaused) ScheduleOne.UI.PauseMenu.Instance.Resume();
            DalviraServerMenu.HideUI(Named("ServerConnectInfo").GetComponent<CanvasGroup>(), true);
            if (DalviraServerMenu.IsShown) DalviraServerMenu.Instance.ToggleMenu(0);
            DalviraServerMenu.kb.CancelRegistering();
            Frames(20);
        }

        protected static void Frames(int n)
        {
            for (int i = 0; i < n; i++) { EngineLoop.Frame(); Thread.Sleep(2); }
        }

        protected static void Press(KeyCode key)
        {
            Input.Press(key);
            Frames(2);
        }

        protected static GameObject Menu => GameObject.Find("DalviraMenu");
        protected static GameObject Named(string name) => DalviraServerMenu.FindGOByName(DalviraServerMenu.Instance.gameObject, name);
        protected static GameObject Page(string name) => Named("Pages").transform.Find(name).gameObject;
        protected static float Alpha(GameObject page) => page.GetComponent<CanvasGroup>().alpha;
        protected static string ConnectText => Named("ServerConnectInfo").GetComponentInChildren<UnityEngine.UI.Text>().text;

        public override void Dispose()
        {
            using var main = OnMainThread();
            SceneManager.LoadScene("Menu");
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
