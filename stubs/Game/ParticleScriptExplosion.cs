// Stand-in for the host game's ParticleScriptExplosion and its preset: an explosion's effect.
using UnityEngine;

// The look of an explosion (particles, sounds) in the game. The stand-in draws and plays nothing, so the preset
// carries no settings; the plug-in only copies it from the explosive grenade and checks it is there.
public class ExplosionPresetStandIn : ScriptableObject
{
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPresetStandIn explosionPreset;

    // An explosion at position, reaching `size` metres. The plug-in asks only for its effect (onlyParticleEffect),
    // which the stand-in neither draws nor plays.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti,
        bool onlyParticleEffect, bool disableSound, float cameraShakeMultiplier, float cameraShakeDistance)
    {
    }
}
