/// <summary>
/// Result of a call made from the Tordemex top-up panel. Field names follow the panel's use.
/// </summary>
public class TordemexResult<T>
{
    public bool isSuccess;
    public string message;
    public T data;
}

/// <summary>
/// A top-up order as the server answers it (snake_case on the wire).
/// </summary>
public class TordemexOrderData
{
    public string order_number;
    public string pay_url;
}
