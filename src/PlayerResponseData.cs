/*
 * Player payload parsed by ApplyPlayerResponse, where the numeric memberId is stored as text.
 */
using System;

public class PlayerResponseData
{
    public int memberId;
    public string transferCode;
    public string displayName;
    public bool musicVolume;
    public int paidCurrency;
    public int freeCurrency;
    public DateTime createdAt;
    public DateTime updatedAt;
    public PlayerDecorationSnapshotData decoration;
}
