// Stand-in for the game's Assembly-CSharp: only what the patcher looks at.
public class TerminalKeyword
{
}

public class TerminalNode
{
}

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
