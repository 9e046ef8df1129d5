using Newtonsoft.Json.Linq;

/// <summary>
/// The game server's reply envelope: a success flag, a message for the player, and the payload left
/// as raw JSON until the caller knows its shape.
/// </summary>
public class HttpServerResponse
{
    public bool success;
    public string message;
    public JToken data;

    /// <summary>
    /// The payload as T; default when the reply carried none.
    /// </summary>
    public T DeserializeData<T>()
    {
        if (data == null || data.Type == JTokenType.Null)
        {
            return default;
        }

        return data.ToObject<T>();
    }
}
