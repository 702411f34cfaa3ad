namespace Bratano.Core.Session;

public partial class GameSession
{
    /// <summary>What a typed line asks of the host beyond the text already written.</summary>
    public enum CommandLineResult
    {
        Handled,
        QuitRequested,
        SaveRequested,
        LoadRequested
    }
}
