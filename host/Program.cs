using System;
using UnityStandIn;

/// <summary>
/// The start: builds the scene named on the command line (samples or bruno), runs frames, and
/// reads the driver's commands from standard input.
/// </summary>
public static class Program
{
  public static int Main(string[] args)
  {
    string scene = args.Length > 0 ? args[0] : "samples";
    Driver.Reset();
    // --no-touch: a device without a touch screen (a desktop), which e.g. gets the room's mini-map.
    Driver.TouchScreen = Array.IndexOf(args, "--no-touch") < 0;
    // --vr: a VR build with no headset present, which waits for one (WaitingForVRPanel).
    Driver.VRBuild = Array.IndexOf(args, "--vr") >= 0;
    UnityEngine.Application.persistentDataPath = System.IO.Path.Combine(UnityEngine.Application.RootPath, ".data", scene);
    if (!Scenes.Build(scene))
    {
      Console.Error.WriteLine("Unknown scene '" + scene + "': use samples or bruno.");
      return 2;
    }
    Driver.Frames(1);
    string line;
    while (!UnityEngine.Application.QuitRequested && (line = Console.In.ReadLine()) != null)
    {
      if (!Driver.Command(line, Console.Out))
      {
        break;
      }
    }
    return 0;
  }
}
