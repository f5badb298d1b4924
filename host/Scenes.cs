using System;
using UnityEngine;

/// <summary>
/// Builds the root objects each scene holds, as Unity's scene files would: the app's start
/// object and the singletons the code expects to find. The tests build the same scenes.
/// </summary>
public static class Scenes
{
  public static bool Build(string scene)
  {
    switch (scene)
    {
      case "samples":
        BuildCommon();
        new GameObject("CollaborationManager").AddComponent<CollaborationManager>();
        new GameObject("ModelSceneManager").AddComponent<ModelSceneManager>();
        new GameObject("ImmersiveManager").AddComponent<ImmersiveManager>();
        new GameObject("SampleGestureManager").AddComponent<SampleGestureManager>();
        new GameObject("SampleGameManager").AddComponent<SampleGameManager>();
        return true;
      case "bruno":
        BuildCommon();
        Camera.main.gameObject.AddComponent<HoloToolkit.Unity.ManualCameraControl>().enabled = false;
        new GameObject("ScreenFadeMgr").AddComponent<ScreenFadeMgr>();
        new GameObject("BrunoCollaborationManager").AddComponent<BrunoCollaborationManager>();
        var server = new GameObject("HTTPServer");
        var http = server.AddComponent<HTTPServer>();
        http.RequestHandler = server.AddComponent<BrunoServer>();
        // BRUNO_LAN_PORT, BRUNO_LAN_ADDRESS and BRUNO_LAN_BROADCAST set the LAN server's port, the
        // address it listens on and where its UDP broadcasts go.
        int lanPort;
        if (int.TryParse(Environment.GetEnvironmentVariable("BRUNO_LAN_PORT"), out lanPort))
          http.ServicePort = lanPort;
        http.BindAddress = Environment.GetEnvironmentVariable("BRUNO_LAN_ADDRESS") ?? http.BindAddress;
        http.BroadcastAddresses = Environment.GetEnvironmentVariable("BRUNO_LAN_BROADCAST") ?? http.BroadcastAddresses;
        var room = new GameObject("RoomManager");
        room.AddComponent<ModelKeyBoardControls>();
        room.AddComponent<RoomManager>().ModelRoot = new GameObject("ModelRoot");
        new GameObject("GameManager").AddComponent<GameManager>();
        return true;
      default:
        return false;
    }
  }

  /// <summary>The camera and event system both apps' scenes hold.</summary>
  static void BuildCommon()
  {
    var camera = new GameObject("MainCamera");
    camera.tag = "MainCamera";
    camera.AddComponent<Camera>();
    var events = new GameObject("EventSystem");
    events.AddComponent<UnityEngine.EventSystems.EventSystem>();
    events.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
    new GameObject("UiDispatcher").AddComponent<UiDispatcher>();
    new GameObject("InputManager").AddComponent<InputManager>();
    new GameObject("SurfaceObserverManager").AddComponent<SurfaceObserverManager>();
    new GameObject("UnifiedCamera").AddComponent<UnifiedCamera>();
    new GameObject("CursorManager").AddComponent<CursorManager>();
    new GameObject("PinnablePanelRoot").AddComponent<PinnablePanelRoot>();
    new GameObject("StatusPanelManager").AddComponent<StatusPanelManager>();
    new GameObject("AnalyticsManager").AddComponent<AnalyticsManager>();
    new GameObject("TangoCamFeedReader").AddComponent<TangoCamFeedReader>();
    new GameObject("BrimetoConnectController").AddComponent<BrimetoConnectController>();
  }
}
