/*
 * Decodes a T3DM byte buffer: a 4-byte magic, then a version at offset 4, a block count at 8, and
 * blocks from 12. A first pass over the block headers only sizes the arrays. A second pass fills
 * vertices and indices. Indices are offset to global vertex numbers and grouped per material
 * index, so several blocks with the same material append into one array. Each block's triangle
 * winding is checked against its normals. Topo then answers height queries on the decoded vertices
 * and flat index list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Trophy3D
{
    // Leitor do formato .mesh (cabeçalho "T3DM"): versão 1 em floats, versão 2 quantizada.
    internal static class LeitorMalha
    {
        // Inverte a ordem dos triângulos de um trecho quando a maioria aponta contra as normais.
        private static bool Desvirar(int[] t, int ini, int n, Vector3[] V, Vector3[] N)
        {
            // Each triangle is judged by the sign of its face normal (the cross product) against
            // the sum of its three vertex normals; a zero result counts as neither.
            int certos = 0, virados = 0;
            for (int i = ini; i + 2 < ini + n; i += 3)
            {
                Vector3 a = V[t[i]];
                Vector3 b = V[t[i + 1]];
                Vector3 c = V[t[i + 2]];
                float dot = Vector3.Dot(Vector3.Cross(b - a, c - a), N[t[i]] + N[t[i + 1]] + N[t[i + 2]]);
                if (dot > 0f) certos++;
                else if (dot < 0f) virados++;
            }
            // On a tie, or when most triangles already agree, the order is kept.
            if (virados <= certos) return false;
            for (int i = ini; i + 2 < ini + n; i += 3)
                (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
            return true;
        }

        public static void Ler(byte[] d, string nome, bool guardarTudo, out Vector3[] V, out Vector3[] N, out Vector2[] UV, out SortedDictionary<int, int[]> porMat, out int[] T, out int virados)
        {
            virados = 0;
            // Fewer than 12 bytes or a wrong magic throws, naming the mesh.
            if (d.Length < 12 || d[0] != 'T' || d[1] != '3' || d[2] != 'D' || d[3] != 'M')
                throw new Exception(nome + ".mesh invalido");
            int versao = BitConverter.ToInt32(d, 4);
            int blocos = BitConverter.ToInt32(d, 8);

            // Primeira passada: conta vértices e índices de cada material.
            int totalVerts = 0, totalIdx = 0;
            // Sorted, so materials come out in ascending index order; a material repeated across
            // blocks sums its index counts.
            var idxPorMat = new SortedDictionary<int, int>();
            int pos = 12;
            for (int b = 0; b < blocos; b++)
            {
                int mat = BitConverter.ToInt32(d, pos);
                int nv = BitConverter.ToInt32(d, pos + 4);
                int ni = BitConverter.ToInt32(d, pos + 8);
                pos += 12;
                totalVerts += nv;
                totalIdx += ni;
                idxPorMat[mat] = (idxPorMat.TryGetValue(mat, out int ja) ? ja : 0) + ni;
                // Version 1 stores 32 bytes per vertex (position 12, normal 12, UV 8) and 4-byte
                // indices.
                if (versao < 2)
                    pos += nv * 32 + ni * 4;
                else
                    pos += 24 + nv * 6 + nv * 4 + 16 + nv * 4 + ni * (nv <= 65536 ? 2 : 4);
            }

            V = new Vector3[totalVerts];
            N = new Vector3[totalVerts];
            UV = new Vector2[totalVerts];
            porMat = new SortedDictionary<int, int[]>();
            var preenchido = new Dictionary<int, int>();
            foreach (var kv in idxPorMat)
            {
                porMat[kv.Key] = new int[kv.Value];
                preenchido[kv.Key] = 0;
            }
            // T is filled only when guardarTudo is set; it keeps indices in file block order,
            // while porMat groups them by material.
            T = guardarTudo ? new int[totalIdx] : null;

            // Segunda passada: lê os dados.
            int posT = 0;
            int baseVert = 0;
            pos = 12;
            for (int b = 0; b < blocos; b++)
            {
                int mat = BitConverter.ToInt32(d, pos);
                int nv = BitConverter.ToInt32(d, pos + 4);
                int ni = BitConverter.ToInt32(d, pos + 8);
                // This is the block's first global vertex: after a 100-vertex block, local index 5
                // becomes 105.
                int primeiro = baseVert;
                pos += 12;
                int[] idx = porMat[mat];
                // This is the next free slot in the material's array, so later blocks of the same
                // material append after earlier ones.
                int ini = preenchido[mat];

                if (versao < 2)
                {
                    for (int j = 0; j < nv; j++, pos += 12)
                        V[primeiro + j] = new Vector3(BitConverter.ToSingle(d, pos), BitConverter.ToSingle(d, pos + 4), BitConverter.ToSingle(d, pos + 8));
                    for (int j = 0; j < nv; j++, pos += 12)
                        N[primeiro + j] = new Vector3(BitConverter.ToSingle(d, pos), BitConverter.ToSingle(d, pos + 4), BitConverter.ToSingle(d, pos + 8));
                    for (int j = 0; j < nv; j++, pos += 8)
                        UV[primeiro + j] = new Vector2(BitConverter.ToSingle(d, pos), BitConverter.ToSingle(d, pos + 4));
                    for (int j = 0; j < ni; j++, pos += 4)
                        idx[ini + j] = primeiro + (int)BitConverter.ToUInt32(d, pos);
                }
                else
                {
                    // Positions are min + q × step per axis, e.g. min.x = −0.5, step 0.0001 and q
                    // = 5000 give 0.0.
                    Vector3 min = new Vector3(BitConverter.ToSingle(d, pos), BitConverter.ToSingle(d, pos + 4), BitConverter.ToSingle(d, pos + 8));
                    Vector3 passo = new Vector3(BitConverter.ToSingle(d, pos + 12), BitConverter.ToSingle(d, pos + 16), BitConverter.ToSingle(d, pos + 20));
                    pos += 24;
                    for (int j = 0; j < nv; j++, pos += 6)
                        V[primeiro + j] = new Vector3(
                            min.x + BitConverter.ToUInt16(d, pos) * passo.x,
                            min.y + BitConverter.ToUInt16(d, pos + 2) * passo.y,
                            min.z + BitConverter.ToUInt16(d, pos + 4) * passo.z);

                    // Normais em codificação octaédrica.
                    for (int j = 0; j < nv; j++, pos += 4)
                    {
                        // Each component is an int16 divided by 32767, giving −1..1. When nz comes
                        // out negative, the lower hemisphere is unfolded. E.g. ox = 0.5 and oy = 0
                        // give (0.5, 0, 0.5), which normalises to about (0.707, 0, 0.707).
                        float ox = BitConverter.ToInt16(d, pos) / 32767f;
                        float oy = BitConverter.ToInt16(d, pos + 2) / 32767f;
                        float nz = 1f - Math.Abs(ox) - Math.Abs(oy);
                        float nx = ox;
                        float ny = oy;
                        if (nz < 0f)
                        {
                            nx = (1f - Math.Abs(oy)) * (ox >= 0f ? 1f : -1f);
                            ny = (1f - Math.Abs(ox)) * (oy >= 0f ? 1f : -1f);
                        }
                        N[primeiro + j] = new Vector3(nx, ny, nz).normalized;
                    }

                    // UVs use the same min + q × step scheme with their own 2D range.
                    Vector2 uvMin = new Vector2(BitConverter.ToSingle(d, pos), BitConverter.ToSingle(d, pos + 4));
                    Vector2 uvPasso = new Vector2(BitConverter.ToSingle(d, pos + 8), BitConverter.ToSingle(d, pos + 12));
                    pos += 16;
                    for (int j = 0; j < nv; j++, pos += 4)
                        UV[primeiro + j] = new Vector2(uvMin.x + BitConverter.ToUInt16(d, pos) * uvPasso.x, uvMin.y + BitConverter.ToUInt16(d, pos + 2) * uvPasso.y);

                    if (nv <= 65536)
                    {
                        for (int j = 0; j < ni; j++, pos += 2)
                            idx[ini + j] = primeiro + BitConverter.ToUInt16(d, pos);
                    }
                    else
                    {
                        for (int j = 0; j < ni; j++, pos += 4)
                            idx[ini + j] = primeiro + (int)BitConverter.ToUInt32(d, pos);
                    }
                }

                // Winding is fixed per block segment, and virados counts how many blocks were
                // flipped.
                if (Desvirar(idx, ini, ni, V, N)) virados++;
                if (guardarTudo)
                {
                    // The copy happens after the flip, so T carries the corrected winding too.
                    Array.Copy(idx, ini, T, posT, ni);
                    posT += ni;
                }
                preenchido[mat] = ini + ni;
                baseVert += nv;
            }
        }

        // A maior altura da malha em (x, z) que não passa de yMax, só em faces quase horizontais.
        public static float? Topo(Vector3[] V, int[] T, float x, float z, float yMax)
        {
            // Returns null when there is no geometry or when no triangle qualifies.
            if (V == null || T == null) return null;
            float? melhor = null;
            for (int t = 0; t + 2 < T.Length; t += 3)
            {
                Vector3 a = V[T[t]];
                Vector3 b = V[T[t + 1]];
                Vector3 c = V[T[t + 2]];
                // A cheap bounding-box reject in the xz plane comes before any barycentric maths.
                if (x < Math.Min(a.x, Math.Min(b.x, c.x)) || x > Math.Max(a.x, Math.Max(b.x, c.x))
                    || z < Math.Min(a.z, Math.Min(b.z, c.z)) || z > Math.Max(a.z, Math.Max(b.z, c.z)))
                    continue;
                Vector3 normal = Vector3.Cross(b - a, c - a);
                // Degenerate triangles are skipped, and so are steep ones whose unit normal has
                // |y| < 0.7.
                if (normal.sqrMagnitude < 1e-12f || Math.Abs(normal.normalized.y) < 0.7f) continue;
                float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Math.Abs(det) < 1e-12f) continue;
                // Barycentric weights in xz: for a(0,1,0), b(1,1,0), c(0,1,1) at (0.25, 0.25), det
                // = 1, wa = 0.5, wb = 0.25, wc = 0.25, and y = 1.
                float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                float wc = 1f - wa - wb;
                // A small negative tolerance keeps points on shared edges from falling between
                // triangles.
                if (wa < -0.0001f || wb < -0.0001f || wc < -0.0001f) continue;
                float y = wa * a.y + wb * b.y + wc * c.y;
                // Keeps the highest hit not above yMax, so a surface can be found below an upper
                // limit.
                if (y <= yMax && (!melhor.HasValue || y > melhor.Value)) melhor = y;
            }
            return melhor;
        }
    }
}
