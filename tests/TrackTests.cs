using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>The circuits in RaceTracks and the road RaceTrackBuilder lays along them.</summary>
public class TrackTests
{
    [Fact]
    public void EachCircuitSamplesIntoAClosedTrackWithEvenSpacing()
    {
        List<string> ids = RaceTracks.MapIds();
        Assert.Equal(4, ids.Count);
        foreach (string id in ids)
        {
            var track = new RaceTrack(RaceTracks.For(id));
            Assert.True(track.Length > 100f, id);
            // Consecutive samples, the seam included, stand one spacing apart.
            for (int i = 0; i < track.SampleCount; i++)
            {
                float gap = Vector3.Distance(track.RawPosition(i), track.RawPosition(i + 1));
                Assert.InRange(gap, track.Spacing * 0.8f, track.Spacing * 1.2f);
            }
            Assert.InRange(track.Spacing * track.SampleCount, track.Length * 0.98f, track.Length * 1.02f);
            // Progress wraps round the lap.
            Assert.Equal(track.Sample(5f).Position, track.Sample(5f + track.Length).Position);
        }
    }

    [Fact]
    public void SolidBuildLaysARoadMeshWithCollidersAlongTheTrack()
    {
        Engine.Reset();
        var track = new RaceTrack(RaceTracks.For(RaceTracks.MapIds()[0]));
        GameObject root = RaceTrackBuilder.Build(track, null, true, new Vector2(-1e6f, 1e6f), new List<GameObject>());
        Assert.NotEmpty(root.GetComponentsInChildren<MeshFilter>());
        Assert.NotEmpty(root.GetComponentsInChildren<MeshCollider>());
        // A ray dropped onto the road at any sample hits the road's own collider.
        for (int i = 0; i < track.SampleCount; i += track.SampleCount / 10)
        {
            RaceTrack.Frame f = track.Sample(i * track.Spacing);
            if (f.Upness < 0.9f) continue;
            Assert.True(Physics.Raycast(f.Position + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f));
            Assert.True(hit.collider.transform.IsChildOf(root.transform));
        }
        Engine.Reset();
    }
}
