// Stand-in for the game's session, HUD, console and utility classes (not the real game code): the
// members the plugin calls, with plain behaviour; HUD and console output go to the process
// console and to lists the Host and tests read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    /// Food drain rate of the world (1 is normal).
    public static float m_foodRate = 1f;
    public static int m_worldLevel;

    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// The local player's profile: id and name.
public class PlayerProfile
{
    public long m_playerID;
    public string m_playerName;

    public PlayerProfile(long playerID, string playerName)
    {
        m_playerID = playerID;
        m_playerName = playerName;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// Every shown message as "Type: text", for the Host and tests.
    public List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyOnce = false, bool showInChat = false)
    {
        m_messages.Add(type + ": " + text);
        System.Console.Out.WriteLine("[MessageHud] " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// How often the stamina bar has flashed empty.
    public int m_staminaFlashes;

    private void Awake() => instance = this;

    public void StaminaBarEmptyFlash() => m_staminaFlashes++;
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private static readonly Regex Token = new Regex(@"\$(\w+)");

    /// `$token` words get their kept Russian translation; unknown tokens stay as they are.
    public string Localize(string text) =>
        text == null ? null : Token.Replace(text, m => LocalizationManager.Instance.TryTranslate("Russian", m.Groups[1].Value) ?? m.Value);
}

public class Console : MonoBehaviour
{
    public static Console instance;

    /// Every printed line, for the Host and tests.
    public List<string> m_lines = new List<string>();

    private void Awake() => instance = this;

    public void Print(string text)
    {
        m_lines.Add(text);
        System.Console.Out.WriteLine(text);
    }

    /// Stand-in driver (the Host's entry): runs the command registered under the first word with
    /// the remaining words; false when the line is empty or the command unknown.
    public bool TryRunCommand(string line)
    {
        var words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        var cmd = CommandManager.Instance.Find(words[0]);
        if (cmd == null)
        {
            Print("Unknown command: " + words[0]);
            return false;
        }
        cmd.Run(words.Skip(1).ToArray());
        return true;
    }
}

public static class StringExtensionMethods
{
    /// A hash that is the same in every run and process (string.GetHashCode is not).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = 5381;
            for (int i = 0; i < s.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i + 1 < s.Length) h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// The name without the "(Clone)" that instantiating adds.
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;
}

public class Version
{
    /// The inventory blob's version number.
    public enum Item { }
}
