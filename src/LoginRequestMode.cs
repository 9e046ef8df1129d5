/// <summary>
/// Login request kinds: none, credential-based, or guest.
/// </summary>
public enum LoginRequestMode {
	None,
	Credential,
	Guest,
}
