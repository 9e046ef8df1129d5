/// <summary>
/// Kinds of scene change that can be requested: enter gameplay, return to title, or reload
/// gameplay.
/// </summary>
public enum SceneTransitionKind {
	EnterGameplay,
	ReturnToTitle,
	ReloadGameplay,
}
