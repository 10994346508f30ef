/*
 * Starts the game's terminal with a bare info verb and checks that the plugin links the angler's
 * bestiary page to typed keywords. It checks this without duplication across terminal starts, and
 * with no keyword when the enemy files lack the angler.
 */
using System.Linq;
using Xunit;

public class TerminalTests
{
    // the game's terminal with its info verb, woken and started
    private static Terminal StartTerminal(TerminalNodesList nodes, bool dropEnemyFiles = false)
    {
        var gameObject = new UnityEngine.GameObject("Terminal");
        // The object starts out inactive, so the node list is in place before activation runs the
        // terminal's Awake.
        gameObject.SetActive(false);
        Terminal terminal = gameObject.AddComponent<Terminal>();
        terminal.terminalNodes = nodes;
        gameObject.SetActive(true);
        // The list is cleared after Awake but before the frame that starts the terminal, so that
        // start sees no enemy files.
        if (dropEnemyFiles) terminal.enemyFiles.Clear();
        UnityEngine.Frames.Run(1);
        return terminal;
    }

    private static TerminalNodesList Nodes()
    {
        TerminalKeyword info = UnityEngine.ScriptableObject.CreateInstance<TerminalKeyword>();
        info.word = "info";
        info.isVerb = true;
        TerminalNodesList nodes = UnityEngine.ScriptableObject.CreateInstance<TerminalNodesList>();
        nodes.allKeywords = new[] { info };
        return nodes;
    }

    [Fact]
    public void AnglerKeywordsOpenItsPageWithVideo()
    {
        Moon.Build();
        Moon.LoadPlugin();
        TerminalNodesList nodes = Nodes();
        Terminal terminal = StartTerminal(nodes);
        foreach (string typed in new[] { "info angler", "angler", "beacon-angler" })
        {
            // Cleared each pass, so a node left by the previous input cannot pass the check.
            terminal.currentNode = null;
            terminal.OnSubmit(typed);
            Assert.Equal("Beacon angler", terminal.currentNode?.creatureName);
            Assert.Equal(AnglerfishPlugin.bestiaryFile.displayVideo, terminal.currentNode.displayVideo);
            Assert.Equal(2, terminal.currentNode.playSyncedClip);
        }

        // a second terminal start links the noun no second time
        StartTerminal(nodes);
        // Starting a second terminal on the same list must leave exactly one angler noun under the
        // info verb.
        Assert.Single(nodes.allKeywords.Single(k => k.word == "info").compatibleNouns, c => c.noun.word == "angler");
    }

    [Fact]
    public void NoAnglerFileAddsNoKeyword()
    {
        Moon.Build();
        Moon.LoadPlugin();
        TerminalNodesList nodes = Nodes();
        StartTerminal(nodes, dropEnemyFiles: true);
        Assert.DoesNotContain(nodes.allKeywords, k => k.word == "angler");
        // Index 0 is where Nodes put the info verb.
        Assert.DoesNotContain(nodes.allKeywords[0].compatibleNouns, c => c.noun.word == "angler");
    }
}
