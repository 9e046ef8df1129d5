/*
 * Persists account and settings values in PlayerPrefs through typed properties. Every setter saves
 * immediately and fires OnUpdate. Getters fall back to a default when the key is absent.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;

public class LocalData
{
	private const string IS_LAUNCH = "IsLaunch";
	private const string MEMBER_ID = "MemberId";
	private const string TRANSFER_CODE = "TransferCode";
	private const string MUSIC_VOLUME = "MusicVolume";

	public Action OnUpdate;

	public bool MusicVolume
	{
		get
		{
			// A missing key reads as true, so music is on for a fresh install; a stored value
			// reads as itself.
			return GetBoolean(MUSIC_VOLUME, out var value) == false || value;
		}

		set
		{
			SetBoolean(MUSIC_VOLUME, value);
		}
	}

	public bool IsLaunch
	{
		get
		{
			// A missing key reads as false, unlike MusicVolume.
			return GetBoolean(IS_LAUNCH, out var value) && value;
		}

		set
		{
			SetBoolean(IS_LAUNCH, value);
		}
	}

	public string MemberId
	{
		get
		{
			return GetString(MEMBER_ID, out var value) ? value : string.Empty;
		}

		set
		{
			SetString(MEMBER_ID, value);
		}
	}

	public string TransferCode
	{
		get
		{
			return GetString(TRANSFER_CODE, out var value) ? value : string.Empty;
		}

		set
		{
			SetString(TRANSFER_CODE, value);
		}
	}

	/// <summary>
	/// Both stored values are required, so a member id without a transfer code does not count as an
	/// account.
	/// </summary>
	public bool HasAccount => !string.IsNullOrEmpty(MemberId) && !string.IsNullOrEmpty(TransferCode);

	public bool SetString(string key, string value)
	{
		PlayerPrefs.SetString(key, value);
		PlayerPrefs.Save();
		OnUpdate?.Invoke();

		return true;
	}

	public bool GetString(string key, out string value)
	{
		if (PlayerPrefs.HasKey(key) == false)
		{
			value = string.Empty;
			return false;
		}

		value = PlayerPrefs.GetString(key);
		return true;
	}

	public bool SetBoolean(string key, bool value)
	{
		PlayerPrefs.SetInt(key, value ? 1 : 0);
		PlayerPrefs.Save();
		OnUpdate?.Invoke();

		return true;
	}

	public bool GetBoolean(string key, out bool value)
	{
		if (PlayerPrefs.HasKey(key) == false)
		{
			value = false;
			return false;
		}

		// Booleans are stored as 1 or 0; any other stored integer reads as false.
		value = PlayerPrefs.GetInt(key) == 1;
		return true;
	}
	
    public void Initialize()
    {
		IsLaunch = true;
    }

	public void ApplyMusicVolume(bool musicVolume)
	{
		MusicVolume = musicVolume;
	}
}
