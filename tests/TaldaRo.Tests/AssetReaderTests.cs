// The embedded-asset readers: MeshLibrary's HWM1 models and SoundLibrary's raw 16-bit PCM.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TaldaRo.Tests;

public class AssetReaderTests
{
    // Bytes the plug-in's assembly hands out as embedded resources under these names. The shipped placeholder assets
    // are well-formed and silent, so they can show neither a header fault nor a decoding one.
    private static readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();

    static AssetReaderTests()
    {
        MethodInfo read = typeof(Plugin).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) });
        new Harmony("TaldaRo.Tests.Assets").Patch(read, prefix: new HarmonyMethod(typeof(AssetReaderTests), nameof(Serve)));
    }

    private static bool Serve(string name, ref Stream __result)
    {
        if (!Served.TryGetValue(name, out byte[] bytes)) return true;
        __result = new MemoryStream(bytes, false);
        return false;
    }

    private static byte[] Embedded(string file)
    {
        using Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("TaldaRo.Assets." + file);
        using var copy = new MemoryStream();
        s.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void AModelFileWithoutTheHwm1HeaderIsRejected()
    {
        World.Fresh();
        // The Orb Cannon's models under another magic: well-formed otherwise, so only the header check refuses them.
        byte[] bytes = Embedded("orb_cannon.mesh");
        "HWM0"u8.CopyTo(bytes);
        Served["TaldaRo.Assets.bad_magic.mesh"] = bytes;
        Assert.Null(MeshLibrary.Get("bad_magic.mesh", "OC_Tube"));
    }

    [Fact]
    public void EachPartIndexesItsOwnVerticesInTheSharedList()
    {
        World.Fresh();
        // The Orb Cannon's tube is two parts (metal and trace) merged into one vertex list.
        Mesh mesh = MeshLibrary.Get("orb_cannon.mesh", "OC_Tube").Mesh;
        Assert.Equal(2, mesh.subMeshCount);
        int[] first = mesh.GetTriangles(0), second = mesh.GetTriangles(1);
        Assert.Equal(0, first.Min());
        Assert.Equal(first.Max() + 1, second.Min());
        Assert.Equal(mesh.vertices.Length - 1, second.Max());
    }

    [Fact]
    public void PcmIsReadAsLittleEndian16BitSamples()
    {
        World.Fresh();
        // Three samples (the lowest but one, the highest, 256) and an odd last byte, which is dropped.
        byte[] pcm = { 0x01, 0x80, 0xFF, 0x7F, 0x00, 0x01, 0x34 };
        Served["TaldaRo.Assets.test_samples.pcm"] = pcm;
        AudioClip clip = SoundLibrary.Get("test_samples.pcm");
        var samples = new float[clip.samples];
        clip.GetData(samples, 0);
        Assert.Equal(3, samples.Length);
        for (int i = 0; i < samples.Length; i++)
            Assert.Equal(BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(2 * i)) / 32768f, samples[i]);
    }
}
