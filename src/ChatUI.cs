using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The chat box. Enter opens a line, typed characters go into it, Enter sends it through the local
/// player's SendChatServerRpc and Esc cancels. Lines from players and bots stack in the log and
/// fade out after a while; while typing, the lines still shown stay until the box closes.
/// </summary>
public class ChatUI : MonoBehaviour
{
    public enum Kind { Player, Bot }

    public static ChatUI Instance { get; private set; }
    /// <summary>True while a line is being typed: game keys are off.</summary>
    public static bool IsComposing { get; private set; }
    /// <summary>The frame on which Esc closed the chat line, so no other Esc handler acts on it.</summary>
    public static int EscapeConsumedFrame { get; private set; } = -1;

    public TMP_Text logText;
    public TMP_Text inputText;
    public GameObject inputRow;
    public int maxLines = 8;
    public float lineSeconds = 12f;
    public int maxLength = 120;

    private readonly List<KeyValuePair<string, float>> lines = new List<KeyValuePair<string, float>>();
    private string draft = "";
    private int openedFrame = -1;
    private bool logDirty;

    private void Awake()
    {
        Instance = this;
        if (inputRow != null) inputRow.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) { Instance = null; IsComposing = false; }
    }

    /// <summary>Adds a line to the log: the speaker's name coloured by kind, then the text.</summary>
    public void Append(string who, string what, Kind kind)
    {
        string colour = kind == Kind.Bot ? "#9FB4C8" : "#FFD36B";
        lines.Add(new KeyValuePair<string, float>($"<color={colour}>{who}</color>: {what}", Time.time));
        while (lines.Count > maxLines) lines.RemoveAt(0);
        logDirty = true;
        Debug.Log($"[Chat] {who}: {what}");
    }

    private void Update()
    {
        if (!IsComposing)
        {
            if (Input.GetKeyDown(KeyCode.Return) && !QuitHandler.IsOpen && LocalPlayer() != null)
                Open();
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            EscapeConsumedFrame = Time.frameCount;
            Close();
        }
        else if (Time.frameCount != openedFrame)
        {
            foreach (char c in Input.inputString)
            {
                if (c == '\b') { if (draft.Length > 0) draft = draft.Substring(0, draft.Length - 1); }
                else if (c == '\n' || c == '\r') { Send(); break; }
                else if (draft.Length < maxLength && !char.IsControl(c)) draft += c;
            }
            if (inputText != null && IsComposing) inputText.text = "> " + draft + "_";
        }

        // Old lines fade out of the log unless the box is open.
        for (int i = 0; i < lines.Count; i++)
            if (!IsComposing && Time.time - lines[i].Value > lineSeconds) { lines.RemoveAt(i--); logDirty = true; }
        if (logDirty && logText != null)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var l in lines) sb.AppendLine(l.Key);
            logText.text = sb.ToString();
        }
        logDirty = false;
    }

    private void Open()
    {
        IsComposing = true;
        openedFrame = Time.frameCount;
        draft = "";
        if (inputRow != null) inputRow.SetActive(true);
        if (inputText != null) inputText.text = "> _";
    }

    private void Close()
    {
        IsComposing = false;
        draft = "";
        if (inputRow != null) inputRow.SetActive(false);
    }

    private void Send()
    {
        string text = draft.Trim();
        PlayerController me = LocalPlayer();
        Close();
        if (text.Length > 0 && me != null) me.SendChatServerRpc(text);
    }

    private static PlayerController LocalPlayer()
    {
        foreach (PlayerController p in PlayerController.Active)
            if (p != null && p.IsOwner && !p.IsBot) return p;
        return null;
    }
}
