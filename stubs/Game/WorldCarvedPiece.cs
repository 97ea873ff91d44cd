// Stand-in for the game: a finely made building piece, a carved stone wall of many faces (as the
// game's detailed pieces are), so a few hundred of them fill a small graphics card.
using UnityEngine;

public static partial class GameWorld
{
    // A 4 × 4 m wall face carved on a 0.1 m grid, its relief up to 0.25 m deep.
    static Mesh Carved()
    {
        const int n = 41;
        var v = new Vector3[n * n];
        var nrm = new Vector3[n * n];
        var uv = new Vector2[n * n];
        var t = new int[(n - 1) * (n - 1) * 6];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                uint h = (uint)(i * 73856093 ^ j * 19349663) * 2654435761u;
                v[i * n + j] = new Vector3(j * 0.1f - 2f, i * 0.1f, (h >> 24) / 255f * 0.25f);
                nrm[i * n + j] = Vector3.back;
                uv[i * n + j] = new Vector2(j / (n - 1f), i / (n - 1f));
            }
        int k = 0;
        for (int i = 0; i + 1 < n; i++)
            for (int j = 0; j + 1 < n; j++)
            {
                int a = i * n + j;
                t[k++] = a; t[k++] = a + n; t[k++] = a + 1;
                t[k++] = a + 1; t[k++] = a + n; t[k++] = a + n + 1;
            }
        var m = new Mesh { name = "carved", vertices = v, normals = nrm, uv = uv, triangles = t };
        m.RecalculateBounds();
        return m;
    }
}
