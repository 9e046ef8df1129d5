/// <summary>
/// Defines read-only value types whose payload is set once in the constructor: a transition kind, a
/// UI message with a button flag defaulting to true, a member id, or previous and current state
/// names. Null strings are stored as empty, so readers never see null.
/// </summary>
public readonly struct SceneTransitionRequested
{
    public SceneTransitionRequested(SceneTransitionKind kind)
    {
        Kind = kind;
    }

    public SceneTransitionKind Kind { get; }
}

public readonly struct UIMessageRequested
{
    public UIMessageRequested(string message, bool showButton = true)
    {
        Message = message ?? string.Empty;
        ShowButton = showButton;
    }

    public string Message { get; }
    public bool ShowButton { get; }
}

public readonly struct AuthenticationSucceededEvent
{
    public AuthenticationSucceededEvent(string memberId)
    {
        MemberId = memberId ?? string.Empty;
    }

    public string MemberId { get; }
}

public readonly struct GameStateChangedEvent
{
    public GameStateChangedEvent(string previousState, string currentState)
    {
        PreviousState = previousState ?? string.Empty;
        CurrentState = currentState ?? string.Empty;
    }

    public string PreviousState { get; }
    public string CurrentState { get; }
}
