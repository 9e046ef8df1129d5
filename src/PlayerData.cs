/*
 * Holds the player's server-side profile and currency in memory, changed only through its own
 * methods. Each setter fires OnUpdate once after writing. SetSnapshot replaces every field before
 * firing once, so listeners never see a half-applied snapshot. Until a snapshot arrives, strings
 * are null, numbers are zero and dates hold their default value.
 */
using System;

public class PlayerData
{
    public string MemberId { get; private set; }
    public string TransferCode { get; private set; }
    public string DisplayName { get; private set; }
    public bool MusicVolume { get; private set; }
    public int PaidCurrency { get; private set; }
    public int FreeCurrency { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime UpdatedAt { get; private set; }

    public Action OnUpdate;

    public void SetSnapshot(
        string memberId, 
        string transferCode, 
        string displayName,
        bool musicVolume,
        int paidCurrency,
        int freeCurrency,
        DateTime createdAt,
        DateTime updatedAt)
    {
        MemberId = memberId;
        TransferCode = transferCode;
        DisplayName = displayName;
        MusicVolume = musicVolume;
        PaidCurrency = paidCurrency;
        FreeCurrency = freeCurrency;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        OnUpdate?.Invoke();
    }

    public void SetDisplayName(string value)
    {
        DisplayName = value;
        OnUpdate?.Invoke();
    }

    public void SetTransferCode(string value)
    {
        TransferCode = value;
        OnUpdate?.Invoke();
    }

    public void SetMusicVolume(bool value)
    {
        MusicVolume = value;
        OnUpdate?.Invoke();
    }

    /// <summary>
    /// Paid and free amounts are set together with one notification; the caller must supply both,
    /// and there is no partial update.
    /// </summary>
    public void SetCurrency(int paid, int free)
    {
        PaidCurrency = paid;
        FreeCurrency = free;
        OnUpdate?.Invoke();
    }

    /// <summary>
    /// Debug text listing every field in declaration order.
    /// </summary>
    public override string ToString()
    {
        return $"PlayerData: [memberId: {MemberId}, transferCode: {TransferCode}, displayName: {DisplayName}, musicVolume: {MusicVolume}, paidCurrency: {PaidCurrency}, freeCurrency: {FreeCurrency}, createdAt: {CreatedAt}, updatedAt: {UpdatedAt}]";
    }
}
