// Stand-in for Master Audio (DarkTonic): MasterAudio, GroupBus, PlaySoundResult, SoundGroupVariation: only what src/ calls.
using System.Collections;
using System.Collections.Generic;

// A mixer with no audio clips and no output: buses are kept by name with their volume and mute state,
// and a played sound is a variation that counts as playing until it is stopped.
public static class MasterAudio
{
	static readonly Dictionary<string, GroupBus> _buses = new Dictionary<string, GroupBus>();

	public static bool MixerMuted { get; set; }

	public static PlaySoundResult PlaySound(string sType, float volume = 1f, float pitch = 1f, string variationName = null)
	{
		return new PlaySoundResult(new SoundGroupVariation());
	}

	// The sound has no length: it is over at once.
	public static IEnumerator PlaySoundAndWaitUntilFinished(string sType)
	{
		yield break;
	}

	public static GroupBus GrabBusByName(string busName)
	{
		GroupBus bus;
		if (!_buses.TryGetValue(busName, out bus))
		{
			bus = new GroupBus(busName);
			_buses[busName] = bus;
		}
		return bus;
	}

	public static void MuteBus(string busName)
	{
		GrabBusByName(busName).isMuted = true;
	}

	public static void UnmuteBus(string busName)
	{
		GrabBusByName(busName).isMuted = false;
	}

	public static void SetBusVolumeByName(string busName, float newVolume)
	{
		GrabBusByName(busName).volume = newVolume;
	}
}

public class GroupBus
{
	public GroupBus(string busName) { this.busName = busName; }

	public string busName;
	public float volume = 1f;
	public bool isMuted;
}

public class PlaySoundResult
{
	public PlaySoundResult(SoundGroupVariation actingVariation) { ActingVariation = actingVariation; }

	public SoundGroupVariation ActingVariation { get; }
}

public class SoundGroupVariation
{
	public bool IsPlaying { get; private set; } = true;

	public void Stop(bool stopEndDetection = false)
	{
		IsPlaying = false;
	}
}
