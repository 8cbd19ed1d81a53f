namespace ZalvoTro.Core;

/// <summary>What a key's mode lets it do: send the panel's microphone, or hear its targets.</summary>
public static class KeyRights
{
    /// <summary>Talk keys, reply and emergency keys send; a Call key both talks and listens.</summary>
    public static bool CanTalk(KeyConfig key) =>
        key.Mode is KeyMode.Talk or KeyMode.TalkListen or KeyMode.Reply or KeyMode.Call or KeyMode.Emergency;

    /// <summary>Listen keys, their toggles and Call keys hear their targets.</summary>
    public static bool CanListen(KeyConfig key) =>
        key.Mode is KeyMode.Listen or KeyMode.TalkListen or KeyMode.Toggle or KeyMode.Call;
}
