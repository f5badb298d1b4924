using UnityEngine;

public static class ModelUtils
{
    /// <summary>
    /// GameObjectに含まれる全てのMeshFilterのバウンディングボックスを計算して返すよ。
    /// ワールド座標系でのバウンディングボックスを返すから、モデルの中心や大きさを把握できるんだ！
    /// </summary>
    /// <param name="gameObject">バウンディングボックスを計算したいGameObject（3Dモデルなど）。</param>
    /// <returns>計算されたバウンディングボックス（ワールド座標系）。MeshFilterが見つからない場合は最小が正の無限大、最大が負の無限大のBounds。</returns>
    public static Bounds CalculateBoundingBox(GameObject gameObject)
    {
        // A default Bounds has zero center and zero size, so a null object yields an empty box at
        // the world origin.
        Bounds overallBounds = new Bounds(); // 最終的な全体のバウンディングボックス
        if (gameObject == null)
        {
            return overallBounds; // GameObjectがnullならデフォルトのBoundsを返すよ。
        }

        // 最小と最大のXYZ座標を記録する変数
        Vector3 minPoint = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity); // 超大きい値から始める
        // Infinite start values let the first mesh's corners replace them on comparison.
        Vector3 maxPoint = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity); // 超小さい値から始める

        // gameObjectから子要素のMeshFilterを全部取ってくるよ
        var meshFilters = gameObject.GetComponentsInChildren<MeshFilter>();

        foreach (var childMeshFilter in meshFilters)
        {
            // メッシュを取得するよ
            var currentMesh = childMeshFilter.mesh;
            // Bounds are recomputed here, so vertex edits made since the last recalculation are
            // included.
            currentMesh.RecalculateBounds(); // メッシュのバウンディングボックスを再計算して最新にするよ

            // ローカル座標のバウンディングボックスの最小点と最大点をワールド座標に変換するよ
            // All eight corners are held by the world box; each axis is widened on its own, so the
            // box stays axis-aligned in world space.
            Bounds worldBounds = PCMeshDisplay.TransformBounds(childMeshFilter.transform, currentMesh.bounds);
            Vector3 worldMin = worldBounds.min;
            Vector3 worldMax = worldBounds.max;

            // minPointとmaxPointを更新するよ
            if (minPoint.x > worldMin.x) minPoint.x = worldMin.x;
            if (minPoint.y > worldMin.y) minPoint.y = worldMin.y;
            if (minPoint.z > worldMin.z) minPoint.z = worldMin.z;

            if (maxPoint.x < worldMax.x) maxPoint.x = worldMax.x;
            if (maxPoint.y < worldMax.y) maxPoint.y = worldMax.y;
            if (maxPoint.z < worldMax.z) maxPoint.z = worldMax.z;
        }

        // With no MeshFilter found, these stay infinite, matching the documented empty result.
        overallBounds.min = minPoint;
        overallBounds.max = maxPoint;

        return overallBounds; // 計算された最終的なBoundsを返すよ！
    }
}
