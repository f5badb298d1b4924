/*
 * Loads a text point-cloud file into Unity meshes placed under a new root GameObject. The main
 * LoadModel coroutine hands the file to a TaskPool worker. That worker parses each line into a
 * point, grows _bounds, sums coordinates for averageCenter and passes the point to PCEngine. The
 * coroutine waits for a loadDone flag that is raised through UiDispatcher. It then either reports
 * the stored failure or has PCEngine build the meshes and reports success. Scene and layer members
 * throw NotImplementedException, and InsertionPoint exposes averageCenter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using Brimeto.Core;
using Debug = UnityEngine.Debug;

internal partial class PCModel : IModel,IInsertionPointProvider
{
    /// <summary>
    /// Holds meaningful values only once _hasBounds is true, and CheckBounds sets the first point
    /// as both min and max.
    /// </summary>
    private Bounds _bounds;
    private bool _hasBounds = false;
    private List<List<PCEngine.PointData>> CloudPoints;
    private GameObject _root;
    /// <summary>
    /// Mean of all loaded points after the y/z swap. It stays zero until a read completes.
    /// </summary>
    private Vector3 averageCenter;
    /// <summary>
    /// Set to Success before each read, and the worker overwrites it only when an exception is
    /// thrown.
    /// </summary>
    private Result _readResult;

    public PCModel()
    {
        maxMeshes = 100;
        MaxMeshPoints = 65000;
        averageCenter = Vector3.zero;
        watch = new Stopwatch();
    }

    public Bounds modelBounds { get; set; }

    public string ModelID { get; set; }

    public string ModelName { get; set; }

    /// <summary>
    /// Never null, because it always wraps averageCenter, which is zero before any load.
    /// </summary>
    public Vector3? InsertionPoint
    {
        get { return averageCenter; }
    }
    
    #region GET FUNCTIONS
    public string GetCurrentSceneName()
    {
        throw new NotImplementedException();
    }

    public List<string> GetLayerNames()
    {
        throw new NotImplementedException();
    }

    public bool GetLayerVisibility(string layerName)
    {
        throw new NotImplementedException();
    }

    public GameObject GetRootGameObject()
    {
        return _root;
    }

    public List<string> GetSceneNames()
    {
        throw new NotImplementedException();
    }

    public string GetScenePreviewFile(string sceneName)
    {
        throw new NotImplementedException();
    }
    #endregion GET FUNCTIONS



    public int maxMeshes = 100;
    private int MaxMeshPoints = 65000;

    private int pointCount = 0;
    private ComputeBuffer buffer;



    /// <summary>
    /// Throttles progress messages so that one is dispatched only after more than 5 ms of reading
    /// since the last one.
    /// </summary>
    private const long UpdateTimeMS = 5;

    private Material PointMaterial;
    private PCEngine  _pcEngine;

    private Stopwatch watch;

    public IEnumerator LoadModel(string filePath, Action<Result> completionAction)
    {
        // Passes a null resourcesPath and no progress callback to the main overload.
        return LoadModel(filePath, null, completionAction);
    }
    public IEnumerator LoadModel(IDownloadData modelData, string resourcesPath, Action<Result> completionAction)
    {
        // Uses only the filename from the download data.
        return LoadModel(modelData.m_sModelFilename, resourcesPath, completionAction);
    }

    /// <summary>
    /// Runs as a coroutine. Parsing happens on a worker thread, then mesh creation runs on the UI
    /// dispatcher; a file that can't be read or parsed ends with its error.
    /// </summary>
    public IEnumerator LoadModel(string filePath, string resourcesPath, Action<Result> done, ProgressFuncDelegate progress = null)
    {
        // Yielding first defers all loading work to the next frame after the coroutine starts.
        yield return null;
        watch.Start();

        // Each load makes a fresh point list, root GameObject and PCEngine, so no points from an
        // earlier file reach the new engine.
        CloudPoints = new List<List<PCEngine.PointData>>();
        _root = new GameObject("PC Root");

        PointMaterial = Resources.Load<Material>("PCModel/PointMaterial");
        _pcEngine = new PCEngine();

        // Reset here because the worker writes it only on failure, so a failure from an earlier
        // load would otherwise persist.
        _readResult = Result.Success;
        // Waits until the worker has signalled loadDone, whether the read succeeded or failed.
        yield return UiDispatcher.Instance().StartCoroutine(ReadPtsFile(filePath, progress));
        if (_readResult.Failed())
        {
            done(_readResult);
            yield break;
        }

        // Meshes are built only after a successful read, and done gets Success once they exist.
        yield return UiDispatcher.Instance().StartCoroutine(FinishPointLoad(progress));
        done(Result.Success);
        yield break;
    }

    /// <summary>
    /// Queues the whole read on TaskPool and then polls loadDone once per frame. Every exception
    /// inside the task is stored in _readResult rather than thrown.
    /// </summary>
    private IEnumerator ReadPtsFile(string args, ProgressFuncDelegate progress)
    {
        bool loadDone = false;
        TaskPool.AddTask(() =>
        {
            try
            {
            using (FileStream fs = new FileStream(args, FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(fs))
            {
                long lastTimeMS = watch.ElapsedMilliseconds;


                // The first line is discarded, and the second is the first parsed and decides the
                // delimiter. With fewer than two lines, line is null, Contains throws and the load
                // fails.
                string line = reader.ReadLine();
                line = reader.ReadLine();
                Debug.Log("Line: " + line);
                char delim = ' ';
                // A comma anywhere in that line makes commas the delimiter for every line of the
                // file.
                if (line.Contains(","))
                {
                    delim = ',';
                }

                float xTotal = 0.0f;
                float yTotal = 0.0f;
                float zTotal = 0.0f;
                while (line != null)
                {
                    // Splitting on one char keeps empty entries, so a doubled delimiter yields an
                    // empty string that float.Parse rejects, which ends the load with an error.
                    string[] coordsStr = line.Split(delim);
                    float[] coords = new float[coordsStr.Length];
                    for (int j = 0; j < coordsStr.Length; ++j)
                    {
                        coords[j] = float.Parse(coordsStr[j], CultureInfo.InvariantCulture);
                    }

                    // File y and z are swapped, so "1 2 3" becomes (1, 3, 2). A line with fewer
                    // than three values throws and fails the load.
                    Vector3 point = new Vector3(coords[0], coords[2], coords[1]);
                    CheckBounds(point);
                    xTotal = xTotal + point.x;
                    yTotal = yTotal + point.y;
                    zTotal = zTotal + point.z;

                    PCEngine.PointData ptData = new PCEngine.PointData();
                    ptData.pt = point;
                    if (coords.Length > 3)
                    {
                        // has color data; with intensity only the point is black, which the
                        // display shows as grey from the intensity
                        ptData.intensity = coords[3];
                        ptData.color = Color.black;
                        if (coords.Length > 6)
                        {
                            // Seven or more values are treated as x y z intensity r g b, with 0 to
                            // 255 colour bytes scaled to 0 to 1. Five or six values keep the
                            // intensity only.
                            ptData.color = new Color(coords[4] / 255.0f, coords[5] / 255.0f, coords[6] / 255.0f);
                        }
                    }
                    else
                    {
                        // Lines with only x y z get full intensity and white.
                        ptData.intensity = 1.0f;
                        ptData.color = Color.white;
                    }
                    _pcEngine.AddPoint(ptData);
                    line = reader.ReadLine();
                    // Progress goes through the UI dispatcher because the callback must not run on
                    // this worker thread.
                    if (watch.ElapsedMilliseconds - lastTimeMS > UpdateTimeMS)
                    {
                        UiDispatcher.Instance().Dispatch(() => { if (progress != null) progress(string.Format("Loading {0} Points",_pcEngine.PointCount), -1.0f); });
                        lastTimeMS = watch.ElapsedMilliseconds;
                    }

                }
                Debug.Log("Timestamp: " + watch.Elapsed.ToString());
                Debug.Log("Finished reading points, total meshes required = " + CloudPoints.Count);

                // Taken from the engine after every line is added. The loop has handled at least
                // one line here, since an empty file already failed.
                pointCount = _pcEngine.PointCount;

                Debug.Log("Total Points = " + pointCount);
                // take the average to center the result
                averageCenter = new Vector3(xTotal / (float)pointCount, yTotal / (float)pointCount, zTotal / (float)pointCount);

                UiDispatcher.Instance().Dispatch(() => { if (progress != null) progress("Optimizing point cloud...", -1.0f); });

                // Called once, after the last point is added and before the UI flag is raised.
                _pcEngine.LoadComplete();

            }
            }
            catch (Exception e)
            {
                _readResult = Result.FromException(e);
            }
            // loadDone is set on the UI thread, so the polling loop below sees it on the same
            // thread that reads it, also after a bad file made the worker stop.
            UiDispatcher.Instance().Dispatch(() =>
            {
                loadDone = true;
            });
        });

        // Polls on the UI thread until the dispatched action sets the flag.
        while (!loadDone)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Seeding from the first point matters because a default Bounds sits at the origin, and
    /// Encapsulate would otherwise always include (0,0,0).
    /// </summary>
    private void CheckBounds(Vector3 point)
    {
        if(!_hasBounds)
        {
            _bounds.SetMinMax(point,point);
            _hasBounds = true;
        }
        else
        {
            _bounds.Encapsulate(point);
        }
    }

    /// <summary>
    /// Reports "Creating Meshes" and yields a frame, then waits for PCEngine to build the meshes
    /// under the root transform.
    /// </summary>
    private IEnumerator FinishPointLoad(ProgressFuncDelegate progress)
    {
        if (progress != null)
            progress("Creating Meshes",-10.0f);
        yield return null;


        yield return UiDispatcher.Instance().StartCoroutine(_pcEngine.CreateUnityMeshes(_root.transform)); 

        System.GC.Collect();
        Debug.Log("Min Bounds = " + _bounds.min.ToString());
        Debug.Log("Max Bounds = " + _bounds.max.ToString());

    }



    #region SET FUNCTIONS
    /// <summary>
    /// Does nothing, so calling it leaves the loaded meshes and bounds as they are.
    /// </summary>
    public void ResetModel()
    {
    }

    public bool SetLayerVisibility(string layerName, bool bShow)
    {
        throw new NotImplementedException();
    }

    public Result ShowScene(string scenename, bool moveCamera, float transitionTime = 1.0f)
    {
        throw new NotImplementedException();
    }
    #endregion SET FUNCTIONS
}
