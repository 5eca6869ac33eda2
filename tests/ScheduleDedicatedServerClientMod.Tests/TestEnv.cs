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
            EngineLoop.Install();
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
    }
}
