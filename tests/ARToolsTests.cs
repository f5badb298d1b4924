using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The AR tools (jobs T1-T12 in JOBS.md): surfaces from ARCore planes, QR localisation, the
  /// cursor, measuring and the manipulation tools.
  /// </summary>
  public class ARToolsTests
  {
    /// <summary>The sample scene with its camera at the origin looking along +z, run one frame.</summary>
    static void BuildScene()
    {
      Driver.Reset();
      Scenes.Build("samples");
      Driver.Frames(2);
    }

    static Ray DownOnto(Vector3 point)
    {
      return new Ray(point + Vector3.up, Vector3.down);
    }

    [Fact]
    public void ArCorePlaneBecomesSurfaceMeshShownInSpotlightMode()
    {
      BuildScene();
      SurfaceObserverManager observer = UnitySingleton<SurfaceObserverManager>.Instance();
      GoogleARCore.TrackedPlane plane = GoogleARCore.Session.AddPlane(new Vector3(0f, -1f, 2f), 2f, 1f);
      observer.SetSpotlightModeOn();
      Driver.Frames(1);

      MeshCollider surface = observer.GetComponentsInChildren<MeshCollider>(true).Single();
      Assert.Equal(LayerMask.NameToLayer("SurfaceMesh"), surface.gameObject.layer);
      // The boundary plus the faded inner ring.
      Assert.Equal(8, surface.sharedMesh.vertices.Length);
      PRIROVEXRaycastHit? hit = RaycastUtils.RayCastMesh(DownOnto(new Vector3(0.9f, -1f, 2.4f)), LayerCache.Instance().m_nRayCastMaskMesh);
      Assert.True(hit.HasValue);
      Assert.Equal(-1f, hit.Value.point.y, 3);
      Assert.Null(RaycastUtils.RayCastMesh(DownOnto(new Vector3(1.2f, -1f, 2f)), LayerCache.Instance().m_nRayCastMaskMesh));

      // Hidden surfaces take no rays.
      observer.SetRenderModeOff();
      Assert.Null(RaycastUtils.RayCastMesh(DownOnto(new Vector3(0f, -1f, 2f)), LayerCache.Instance().m_nRayCastMaskMesh));

      // The plane grows, then stops being tracked.
      observer.SetRenderModeOn();
      plane.Update(new Pose(new Vector3(0f, -1f, 2f), Quaternion.identity), new[] { new Vector3(-2f, -1f, 1f), new Vector3(-2f, -1f, 3f), new Vector3(2f, -1f, 3f), new Vector3(2f, -1f, 1f) });
      Driver.Frames(1);
      Assert.NotNull(RaycastUtils.RayCastMesh(DownOnto(new Vector3(1.5f, -1f, 2f)), LayerCache.Instance().m_nRayCastMaskMesh));
      plane.Stop();
      Driver.Frames(1);
      Assert.Empty(observer.GetComponentsInChildren<MeshCollider>(true));
    }
  }
}
