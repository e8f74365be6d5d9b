// Stand-in for the host game's Sound: a set of clips with volume and pitch settings that items carry as fields.
using System;
using UnityEngine;

// Serializable like the game's, so that copying a prefab gives each copy its own Sound instead of sharing one.
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float Pitch = 1f;
    public float PitchRandom = 0.1f;

    // How long a played sound's object lives when the clip's own length is unknown or zero.
    private const float FallbackLifetime = 1f;

    // The plug-in builds its sounds as copies of the guns' sounds and then swaps the clips, so every setting is
    // copied, the clip list included (as a new array, so that changing one list leaves the other alone).
    public static void CopySound(Sound from, Sound to)
    {
        if (from == null || to == null)
            return;
        to.Sounds = from.Sounds != null ? (AudioClip[])from.Sounds.Clone() : new AudioClip[0];
        to.Volume = from.Volume;
        to.VolumeRandom = from.VolumeRandom;
        to.Pitch = from.Pitch;
        to.PitchRandom = from.PitchRandom;
    }

    // Plays on an object that follows the given transform. The stand-in has no audio output, so "playing" is a
    // short-lived GameObject with an AudioSource that plays the clip silently and that the caller may stop. The
    // spatial multipliers have no space to act in.
    public AudioSource Play(Transform follow, float volumeMultiplier = 1f, float pitchMultiplier = 1f,
        float spatialMultiplier = 1f, float falloffMultiplier = 1f)
    {
        if (follow == null)
            return null;
        return Spawn(follow, follow.position, volumeMultiplier, pitchMultiplier);
    }

    // Plays at a fixed point in the world.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float pitchMultiplier = 1f,
        float spatialMultiplier = 1f, float falloffMultiplier = 1f)
    {
        return Spawn(null, position, volumeMultiplier, pitchMultiplier);
    }

    // A Sound with no clips is silent in the game, so it makes no object either. The object lives as long as the
    // clip it plays.
    private AudioSource Spawn(Transform follow, Vector3 position, float volumeMultiplier, float pitchMultiplier)
    {
        if (Sounds == null || Sounds.Length == 0)
            return null;
        AudioClip clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        var go = new GameObject("Sound " + (clip != null ? clip.name : "(no clip)"));
        if (follow != null)
            go.transform.SetParent(follow, false);
        else
            go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + UnityEngine.Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = (Pitch + UnityEngine.Random.Range(-PitchRandom, PitchRandom)) * pitchMultiplier;
        source.Play();
        float life = clip != null && clip.length > 0f ? clip.length / Mathf.Max(0.1f, source.pitch) : FallbackLifetime;
        UnityEngine.Object.Destroy(go, life);
        return source;
    }
}
