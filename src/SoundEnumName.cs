/// <summary>
/// Member names are the names of the sound clips held by SoundManager.
/// </summary>
public enum SoundEnumName
{
    普通按鈕音效,
}
