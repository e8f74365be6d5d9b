// Stand-in for Unity's AudioClip and AudioSource: a clip keeps its samples and length, a source
// "plays" a clip for the clip's length on the game clock (Time.time) without making any sound.
using System;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    // Interleaved samples, channels per frame.
    private float[] data;

    private AudioClip()
    {
    }

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }

    // Seconds: sample frames over the rate.
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    // lengthSamples counts frames (one sample per channel each), as in Unity. Streaming only changes
    // how Unity would fill the clip; here the data is simply kept.
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
        {
            // Unity reports the bad size as an error and makes no clip.
            Console.Error.WriteLine($"AudioClip.Create: length, channels and frequency must be positive ({name}: {lengthSamples}, {channels}, {frequency}).");
            return null;
        }
        return new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            data = new float[lengthSamples * channels],
        };
    }

    // Copies the samples in from the frame offsetSamples on; whatever runs past the clip's end is
    // dropped. An offset outside the clip is refused.
    public bool SetData(float[] data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples)
        {
            return false;
        }
        int start = offsetSamples * channels;
        Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
        return true;
    }

    public bool GetData(float[] data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples)
        {
            return false;
        }
        int start = offsetSamples * channels;
        Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    private bool playing;
    private float playEnd;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }

    // True while the clip would still be sounding: until its length, stretched by
    // the pitch, has passed on Time.time; a looping clip until Stop. A disabled or inactive source
    // plays nothing, as in Unity.
    public bool isPlaying
    {
        get
        {
            if (!isActiveAndEnabled)
            {
                return false;
            }
            return playing && (loop || Time.time < playEnd);
        }
    }

    // Starts the clip from the beginning (again, if it is already playing).
    public void Play()
    {
        if (clip == null || !isActiveAndEnabled)
        {
            return;
        }
        playing = true;
        playEnd = Time.time + Duration(clip);
    }

    public void Stop()
    {
        playing = false;
    }

    // A pitch of 0 never gets anywhere; a negative pitch plays backwards at that speed.
    private float Duration(AudioClip c)
    {
        float speed = Math.Abs(pitch);
        return speed > 0f ? c.length / speed : float.PositiveInfinity;
    }
}
