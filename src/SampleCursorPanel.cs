/*
 * Creates sphere and cube primitives and wraps each in a ModelHolder on its own empty parent
 * object. Both are scaled to 0.09 and registered with ModelSceneManager under the parent's name.
 * The sphere is placed 1 m in front of the camera centre, and the cube 0.5 m from the sphere along
 * +x. Each primitive gets a CursorBehaviour with a tapped cursor and a pressed cursor instantiated
 * from Resources and started hidden. Closing deletes both holders before the panel closes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

using Brimeto.Core;

public class SampleCursorPanel : DlgBase
{
    private ModelHolder sphereholder;
    private ModelHolder cubeholder;

    public SampleCursorPanel()
    {
    }

    public override void Start()
    {
        base.Start();

        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);

        //Sphere Creation
        GameObject sphereCenter = new GameObject("Sphere-Cursor");
        sphereholder = sphereCenter.AddComponent<ModelHolder>();
        sphereholder.SetModel(new ModelWrapper(sphere));
        sphereholder.SetModelScale(0.09f, false);
        sphereholder.SetModelPosition(UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position + UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().forward.normalized * 1f, false);
        // Registered under "Sphere-Cursor"; the cube later uses "Cube-Cursor".
        ModelSceneManager.Instance().AddModel(sphereCenter.name, sphereholder);

        //Cube Creation
        GameObject cubeCenter = new GameObject("Cube-Cursor");
        cubeholder = cubeCenter.AddComponent<ModelHolder>();
        cubeholder.SetModel(new ModelWrapper(cube));
        cubeholder.SetModelScale(0.09f, false);
        // The cube's position comes from the sphere's, so with the sphere at (0, 1.5, 1) the cube
        // sits at (0.5, 1.5, 1).
        cubeholder.SetModelPosition(sphereholder.GetModelPosition() + new Vector3(0.5f, 0.0f, 0.0f), false);
        ModelSceneManager.Instance().AddModel(cubeCenter.name, cubeholder);
        if (cube)
        {
            CursorBehaviour cursorBehaviour = cube.AddComponent<CursorBehaviour>();
            CursorBehaviour spherebehaviour = sphere.AddComponent<CursorBehaviour>();

            //Load Cube Prefabs
            UnityEngine.Object selectedCursor = Resources.Load("Cursors/CubeSelectedCursor");
            UnityEngine.Object clickedCursor = Resources.Load("Cursors/CubeClickedCursor");
            GameObject tappedCursor = (GameObject)Instantiate(selectedCursor);
            cursorBehaviour.fingerTappedCursorType = tappedCursor;
            cursorBehaviour.fingerPressedCursorType = (GameObject)Instantiate(clickedCursor);
            // Both cursor instances start inactive.
            cursorBehaviour.setCursorActive(cursorBehaviour.fingerTappedCursorType, false);
            cursorBehaviour.setCursorActive(cursorBehaviour.fingerPressedCursorType, false);

            //Load Sphere Prefabs
            UnityEngine.Object selectedSphereCursor = Resources.Load("Cursors/SphereSelectedCursor");
            UnityEngine.Object clickedSphereCursor = Resources.Load("Cursors/SphereClickedCursor");
            GameObject tappedSpherecursor = (GameObject)Instantiate(selectedSphereCursor);
            spherebehaviour.fingerTappedCursorType = tappedSpherecursor;
            spherebehaviour.fingerPressedCursorType = (GameObject)Instantiate(clickedSphereCursor);
            // The sphere cursors start inactive too, mirroring the cube setup.
            spherebehaviour.setCursorActive(spherebehaviour.fingerTappedCursorType, false);
            spherebehaviour.setCursorActive(spherebehaviour.fingerPressedCursorType, false);
        }
    }

    public void onCloseClicked()
    {
        // Both holders are removed through ModelSceneManager before the panel closes.
        ModelSceneManager.Instance().DeleteModel(cubeholder);
        ModelSceneManager.Instance().DeleteModel(sphereholder);
        ClosePanel();
    }
}
