using System;
using System.Collections.Generic;
using FishNet.Connection;
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ScheduleDedicatedServerClientMod
{
    /// <summary>
    /// The text chat on the "DalviraChat" object. It opens in game on the "textchat" keybind,
    /// sends the typed line to the server on Return and closes on send or Escape.
    /// </summary>
    public class HChat : MonoBehaviour
    {
        public static HChat Instance;
        public static bool IsOpen = false;
        public static DateTime lastClose = DateTime.Now;

        private const int MaxLines = 50;
        private const float ShowSeconds = 6f;

        private bool chatEnabled = true;
        private CanvasGroup canvasGroup;
        private CanvasGroup inputGroup;
        private InputField inputField;
        private Text messagesText;
        private readonly List<string> lines = new List<string>();
        private float hideAt = -1f;

        void Awake()
        {
            Instance = this;
            canvasGroup = GetComponent<CanvasGroup>();
            inputField = DalviraServerMenu.FindGOByName(gameObject, "InputField").GetComponent<InputField>();
            inputGroup = inputField.GetComponent<CanvasGroup>();
            messagesText = DalviraServerMenu.FindGOByName(gameObject, "Messages").GetComponentInChildren<Text>();
            chatEnabled = PlayerPrefs.GetInt("SDS_CustomChat", 1) == 1;
            Application.logMessageReceived += OnLogMessage;
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= OnLogMessage;
        }

        /// <summary>
        /// With "errors in chat" on, logged errors and exceptions are shown in the chat.
        /// </summary>
        private void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            if (!DalviraServerMenu.ErrorsInChat || (type != LogType.Error && type != LogType.Exception))
                return;
            AddMessage("<color=#bd1c1c>" + condition + "</color>");
        }

        public void ToggleEnabled(bool value)
        {
            chatEnabled = value;
            if (!value && IsOpen)
                Close();
        }

        void Update()
        {
            if (IsOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                    Close();
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    Send();
                return;
            }

            if (hideAt > 0 && Time.realtimeSinceStartup >= hideAt)
            {
                hideAt = -1f;
                DalviraServerMenu.HideUI(canvasGroup, false, 0.1f);
            }

            // Chat opens only in game, and not over the server menu, the pause menu, the console
            // or another open UI.
            if (!chatEnabled || SceneManager.GetActiveScene().name == "Menu" || DalviraServerMenu.kb == null)
                return;
            if (!Input.GetKeyDown(DalviraServerMenu.kb.GetKeybind("textchat")))
                return;
            if (DalviraServerMenu.IsShown || DalviraServerMenu.IsPaused() || (ServerManager.console && ServerManager.console.canvas.enabled))
                return;
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam && cam.activeUIElements.Count > 0)
                return;
            Open();
        }

        public void Open()
        {
            IsOpen = true;
            hideAt = -1f;
            inputField.SetTextWithoutNotify("");
            DalviraServerMenu.ShowUI(canvasGroup, true, 0.1f);
            DalviraServerMenu.ShowUI(inputGroup, true, 0.1f);
            inputField.ActivateInputField();
            ScheduleOne.GameInput.IsTyping = true;
            DalviraServerMenu.ShowCursor(gameObject.name);
        }

        public void Close()
        {
            IsOpen = false;
            lastClose = DateTime.Now;
            inputField.DeactivateInputField();
            DalviraServerMenu.HideUI(inputGroup, true, 0.1f);
            DalviraServerMenu.HideUI(canvasGroup, false, 0.1f);
            ScheduleOne.GameInput.IsTyping = false;
            DalviraServerMenu.HideCursor(gameObject.name);
        }

        private void Send()
        {
            string text = inputField.text.Trim();
            if (text.Length > 0)
                ClientMessageHandler.SendMessage("chat_message", text);
            Close();
        }

        /// <summary>
        /// Adds a line to the chat. While the chat is closed it shows for a few seconds.
        /// </summary>
        public void AddMessage(string message)
        {
            lines.Add(message);
            if (lines.Count > MaxLines)
                lines.RemoveAt(0);
            messagesText.text = string.Join("\n", lines);
            if (!IsOpen)
            {
                DalviraServerMenu.ShowUI(canvasGroup, true, 0.1f);
                hideAt = Time.realtimeSinceStartup + ShowSeconds;
            }
        }

        public static void OnHMessage(string command, string data, NetworkConnection conn)
        {
            switch (command)
            {
                case "add_chat_message":
                    if (Instance != null)
                        Instance.AddMessage(data);
                    break;
            }
        }

        /// <summary>
        /// The host takes a client's chat line and sends it to everyone, with the sender's name.
        /// Tags in the line are removed so a player can't style the chat.
        /// </summary>
        public static void OnHMessageAsHost(NetworkConnection conn, string command, string data)
        {
            switch (command)
            {
                case "chat_message":
                    Player player = Player.PlayerList.GetPlayer(conn);
                    if (player == null || string.IsNullOrWhiteSpace(data))
                        return;
                    ClientMessageHandler.BroadcastClientMessage("add_chat_message", "<b>" + DalviraServerMenu.StripRichText(player.PlayerName) + "</b>: " + DalviraServerMenu.StripRichText(data));
                    break;
            }
        }
    }
}
