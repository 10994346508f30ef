// Stand-in for Lethal Company's terminal: its keywords and enemy files, the node it shows, and a plain parse
// of a typed sentence: a verb then a noun through the verb's compatible nouns, or a lone noun through its default verb.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public string creatureName;
    public VideoClip displayVideo;
    public int playSyncedClip = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalKeyword defaultVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
}

[System.Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node) => currentNode = node;

    // what the player typed and submitted
    public void OnSubmit(string sentence)
    {
        string[] words = sentence.Trim().ToLowerInvariant().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        TerminalKeyword first = words.Length > 0 ? Keyword(words[0]) : null;
        TerminalKeyword verb = first != null && first.isVerb ? first : first?.defaultVerb;
        TerminalKeyword noun = first != null && first.isVerb ? (words.Length > 1 ? Keyword(words[1]) : null) : first;
        TerminalNode node = verb?.compatibleNouns.FirstOrDefault(c => c.noun == noun)?.result;
        if (node != null) LoadNewNode(node);
    }

    private TerminalKeyword Keyword(string word) => terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == word);
}
