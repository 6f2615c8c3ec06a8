/*
 * Rasterizes the stage mesh onto a regular 25 cm grid in the XZ plane. Each grid point keeps the
 * highest near-horizontal triangle that sits at most a given height above the floor. De builds
 * this grid, then TirarPequenos blanks small raised islands, then FazerRampa derives a second grid
 * in which every remaining raised area is ringed by a cone-shaped slope down to the floor. Exact,
 * lowest-corner, floor and boundary queries read the height grid, while AlturaRampa interpolates
 * the slope grid; empty points always read as Chao.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Trophy3D
{
    /// <summary>Mapa de altura do palco, construído a partir dos triângulos da malha.</summary>
    internal class Superficie
    {
        /// <summary>
        /// Grid spacing in metres; every index maps to position x0 + index * Passo, so cells and
        /// sample points are the same thing.
        /// </summary>
        const float Passo = 0.25f;
        float x0, z0;
        int nx, nz;
        public float Chao;
        /// <summary>
        /// Heights are stored row by row at iz * nx + ix; NaN marks a point with no kept surface,
        /// which every query reads as Chao.
        /// </summary>
        float[] h;
        float[] r;     // superfície transitável: chão + rampa
        /// <summary>
        /// Limits the slope reach to 16 cells, 4 m at Passo, so the kernel holds at most 33 by 33
        /// entries.
        /// </summary>
        const int MaxRaio = 16;

        /// <summary>Constrói a superfície a partir dos pontos e triângulos informados.</summary>
        public static Superficie De(Vector3[] V, int[] T, float chao, float maxAltura = 1.2f, float minTamanho = 1.5f, float rampa = 0.6f)
        {
            var s = new Superficie { Chao = chao };
            // The bounding box covers all vertices, not only the triangles that pass the filters
            // below.
            float xMin = float.MaxValue, zMin = float.MaxValue, xMax = float.MinValue, zMax = float.MinValue;
            foreach (var v in V)
            {
                xMin = Math.Min(xMin, v.x); xMax = Math.Max(xMax, v.x);
                zMin = Math.Min(zMin, v.z); zMax = Math.Max(zMax, v.z);
            }
            // The grid is widened on every side so the slope around a surface at the mesh edge
            // still fits: the defaults 1.2 / 0.6 give 2 m plus one cell, 2.25 m. A rampa below 0.3
            // counts as 0.3 only here, and the margin never exceeds 4.25 m.
            float margem = Math.Min(4f, maxAltura / Math.Max(rampa, 0.3f)) + Passo; // espaço para a face da rampa
            xMin -= margem; zMin -= margem; xMax += margem; zMax += margem;
            s.x0 = xMin; s.z0 = zMin;
            // The extra 2 makes the last sample point reach or pass xMax despite the truncating
            // cast.
            s.nx = (int)((xMax - xMin) / Passo) + 2;
            s.nz = (int)((zMax - zMin) / Passo) + 2;
            s.h = new float[s.nx * s.nz];
            for (int i = 0; i < s.h.Length; i++) s.h[i] = float.NaN;

            // Indices are read three at a time; a trailing incomplete group is ignored.
            for (int t = 0; t + 2 < T.Length; t += 3)
            {
                var a = V[T[t]]; var b = V[T[t + 1]]; var c = V[T[t + 2]];
                var n = Vector3.Cross(b - a, c - a);
                // Degenerate triangles have no usable normal.
                if (n.sqrMagnitude < 1e-12f) continue;
                // Only the absolute y of the unit normal is tested, so either winding passes; 0.7
                // keeps faces tilted up to about 46 degrees.
                if (Math.Abs(n.normalized.y) < 0.7f) continue;      // só superfícies quase horizontais
                float media = (a.y + b.y + c.y) / 3f;
                // The test uses the mean corner height, so a face can pass with one corner above
                // maxAltura.
                if (media - chao > maxAltura) continue;             // nada acima de maxAltura

                // The cell range covers the triangle's XZ bounding box, padded by one cell on the
                // high side and clamped to the grid.
                int ix0 = Math.Max(0, (int)((Math.Min(a.x, Math.Min(b.x, c.x)) - s.x0) / Passo));
                int ix1 = Math.Min(s.nx - 1, (int)((Math.Max(a.x, Math.Max(b.x, c.x)) - s.x0) / Passo) + 1);
                int iz0 = Math.Max(0, (int)((Math.Min(a.z, Math.Min(b.z, c.z)) - s.z0) / Passo));
                int iz1 = Math.Min(s.nz - 1, (int)((Math.Max(a.z, Math.Max(b.z, c.z)) - s.z0) / Passo) + 1);
                for (int ix = ix0; ix <= ix1; ix++)
                    for (int iz = iz0; iz <= iz1; iz++)
                    {
                        float px = s.x0 + ix * Passo, pz = s.z0 + iz * Passo;
                        if (!Dentro(px, pz, a, b, c, out float y)) continue;
                        int idx = iz * s.nx + ix;
                        // Where triangles overlap at a point the highest wins, so an upper deck
                        // hides whatever lies beneath it.
                        if (float.IsNaN(s.h[idx]) || y > s.h[idx]) s.h[idx] = y;
                    }
            }
            // Removal runs before the slope is built, so deleted islands get no ramp.
            if (minTamanho > 0f) s.TirarPequenos(minTamanho);
            s.FazerRampa(rampa);
            return s;
        }

        /// <summary>Cria uma rampa em redor de cada superfície, para que se possa subir a ela
        /// a partir do chão. Sem nada acima do chão não há rampa.</summary>
        private void FazerRampa(float rampa)
        {
            r = new float[h.Length];
            float maisAlto = Chao;
            for (int i = 0; i < h.Length; i++)
            {
                // Starts from the height grid with empty points and anything below the floor set
                // to Chao; maisAlto ends as the highest point.
                r[i] = float.IsNaN(h[i]) ? Chao : Math.Max(h[i], Chao);
                maisAlto = Math.Max(maisAlto, r[i]);
            }
            // Cells needed to descend from the highest point to the floor at rampa metres per
            // metre: a 1.2 m top with rampa 0.6 gives 1.2 / 0.6 / 0.25 = 8.
            int raio = (int)Math.Ceiling((maisAlto - Chao) / rampa / Passo);
            if (raio <= 0) return;                                  // chão raso: nada a fazer
            // Beyond MaxRaio the slope is steepened so the top still reaches the floor: a 6 m top
            // with rampa 0.6 needs 40 cells, is clamped to 16, and rampa becomes 6 / 4 = 1.5.
            if (raio > MaxRaio) { raio = MaxRaio; rampa = (maisAlto - Chao) / (raio * Passo); }

            // kernel cónico em discos: k * (dx²+dz²)^0,5 (passos de 25 cm)
            var kern = new float[(2 * raio + 1) * (2 * raio + 1)];
            // Each entry is the drop at the Euclidean distance from the centre, so a stamp is a
            // cone, not a pyramid. Corner entries farther than raio cells fall below the floor and
            // change nothing, because r never drops below Chao.
            for (int dz = -raio; dz <= raio; dz++)
                for (int dx = -raio; dx <= raio; dx++)
                    kern[(dz + raio) * (2 * raio + 1) + (dx + raio)] =
                        rampa * Passo * (float)Math.Sqrt(dx * dx + dz * dz);

            // 1.º: as células vazias junto a uma superfície recebem a maior altura vizinha;
            // depois a rampa espalha-se a partir de cada célula com mais de 2 cm acima do chão.
            var preencher = (float[])r.Clone();
            // Empty points take the highest kept height in their 3x3 neighbourhood, which extends
            // each surface by one cell so the slope starts just outside its edge. Reads come from
            // h and writes go to the copy, so the extension never grows beyond one cell.
            for (int z = 0; z < nz; z++)
                for (int x = 0; x < nx; x++)
                    if (float.IsNaN(h[z * nx + x]))
                    {
                        for (int az = Math.Max(0, z - 1); az <= Math.Min(nz - 1, z + 1); az++)
                            for (int ax = Math.Max(0, x - 1); ax <= Math.Min(nx - 1, x + 1); ax++)
                            {
                                float v = h[az * nx + ax];
                                if (!float.IsNaN(v) && v > preencher[z * nx + x])
                                    preencher[z * nx + x] = v;
                            }
                    }
            for (int i = 0; i < r.Length; i++) r[i] = preencher[i];

            // Every point raised by at least 2 cm stamps its cone onto r, keeping the maximum; the
            // work grows with the cell count times (2 * raio + 1) squared.
            for (int z = 0; z < nz; z++)
                for (int x = 0; x < nx; x++)
                {
                    float altura = preencher[z * nx + x];
                    if (altura - Chao < 0.02f) continue;
                    for (int az = Math.Max(0, z - raio); az <= Math.Min(nz - 1, z + raio); az++)
                        for (int ax = Math.Max(0, x - raio); ax <= Math.Min(nx - 1, x + raio); ax++)
                        {
                            // For example, a 1 m point stamps 1 - 0.6 * 0.25 * 2 = 0.7 two cells
                            // away when rampa is 0.6.
                            float sobe = altura - kern[(az - z + raio) * (2 * raio + 1) + (ax - x + raio)];
                            int i0 = az * nx + ax;
                            if (sobe > r[i0]) r[i0] = sobe;
                        }
                }
        }

        /// <summary>Altura do palco + rampa, interpolada no ponto. noPalco diz se há palco
        /// junto ao ponto.</summary>
        public float AlturaRampa(float x, float z, out bool noPalco)
        {
            // Reads outside the grid count as floor, so interpolation near the border blends down
            // to Chao.
            Func<int, int, float> R = (i, k) =>
                (i < 0 || k < 0 || i >= nx || k >= nz) ? Chao : r[k * nx + i];
            float fx = (x - x0) / Passo, fz = (z - z0) / Passo;
            int ix = (int)Math.Floor(fx), iz = (int)Math.Floor(fz);
            // tx and tz give the fractional position between the four surrounding grid points,
            // which are blended bilinearly.
            float tx = fx - ix, tz = fz - iz;
            float a = (R(ix, iz) * (1 - tx) + R(ix + 1, iz) * tx) * (1 - tz)
                    + (R(ix, iz + 1) * (1 - tx) + R(ix + 1, iz + 1) * tx) * tz;
            noPalco = false;
            // Searches a 4 by 4 block of h around the point, from one cell before to two after on
            // each axis, so slope-only points do not count. The outer condition ends the search
            // once the inner break has set noPalco.
            for (int az = iz - 1; az <= iz + 2 && !noPalco; az++)
                for (int ax = ix - 1; ax <= ix + 2; ax++)
                    if (ax >= 0 && az >= 0 && ax < nx && az < nz && !float.IsNaN(h[az * nx + ax]))
                    { noPalco = true; break; }
            return Math.Max(a, Chao);
        }

        /// <summary>Elimina zonas isoladas muito pequenas ou finas (letras, faixas, enfeites).</summary>
        void TirarPequenos(float minTamanho)
        {
            // A flood fill over the four direct neighbours groups points whose heights differ by
            // at most 10 cm into zones.
            var visitada = new bool[h.Length];
            var fila = new Queue<int>();
            var celulas = new List<int>();
            for (int i0 = 0; i0 < h.Length; i0++)
            {
                if (visitada[i0] || float.IsNaN(h[i0])) continue;
                celulas.Clear();
                fila.Enqueue(i0); visitada[i0] = true;
                int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
                // Stays true only if every neighbour outside the zone is at least 30 cm lower,
                // counting empty and off-grid ones as Chao. A zone less than 30 cm above the floor
                // therefore never has a smooth edge and is never removed.
                bool bordaSuave = true;
                while (fila.Count > 0)
                {
                    int i = fila.Dequeue();
                    celulas.Add(i);
                    int ix = i % nx, iz = i / nx;
                    minX = Math.Min(minX, ix); maxX = Math.Max(maxX, ix);
                    minZ = Math.Min(minZ, iz); maxZ = Math.Max(maxZ, iz);
                    for (int d = 0; d < 4; d++)
                    {
                        int jx = ix + (d == 0 ? 1 : d == 1 ? -1 : 0), jz = iz + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        float alt = (jx < 0 || jz < 0 || jx >= nx || jz >= nz) ? Chao : h[jz * nx + jx];
                        if (float.IsNaN(alt)) alt = Chao;
                        // Vizinhos com até 10 cm de diferença entram na mesma zona; um vizinho
                        // mais alto ou menos de 30 cm abaixo torna a borda não suave.
                        if (Math.Abs(alt - h[i]) <= 0.10f && jx >= 0 && jz >= 0 && jx < nx && jz < nz && !float.IsNaN(h[jz * nx + jx]))
                        {
                            int ji = jz * nx + jx;
                            if (!visitada[ji]) { visitada[ji] = true; fila.Enqueue(ji); }
                        }
                        else if (alt > h[i] - 0.30f)
                            bordaSuave = false;
                    }
                }
                // Width and length come from the zone's bounding box in cells: 4 cells span 1 m.
                float w = (maxX - minX + 1) * Passo, l = (maxZ - minZ + 1) * Passo;
                // A smooth-edged zone is cleared when both sides are under minTamanho or the
                // narrower side is under 0.8 m. With minTamanho 1.5, a 1.0 by 3.0 m zone stays and
                // a 0.5 by 3.0 m zone goes. Cleared points are already visited and read as floor
                // for zones reached later in the scan.
                if (bordaSuave && ((w < minTamanho && l < minTamanho) || Math.Min(w, l) < 0.8f))
                    foreach (var i in celulas) h[i] = float.NaN;   // ilha pequena: passa a ser chão
            }
        }

        /// <summary>
        /// Computes barycentric weights in the XZ projection; d is twice the signed projected area,
        /// so triangles edge-on from above are rejected. The small negative tolerance lets a point
        /// on a shared edge match both triangles, and y is the weighted corner height.
        /// </summary>
        static bool Dentro(float px, float pz, Vector3 a, Vector3 b, Vector3 c, out float y)
        {
            y = 0f;
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Math.Abs(d) < 1e-9f) return false;
            float l1 = ((b.z - c.z) * (px - c.x) + (c.x - b.x) * (pz - c.z)) / d;
            float l2 = ((c.z - a.z) * (px - c.x) + (a.x - c.x) * (pz - c.z)) / d;
            float l3 = 1f - l1 - l2;
            if (l1 < -1e-4f || l2 < -1e-4f || l3 < -1e-4f) return false;
            y = l1 * a.y + l2 * b.y + l3 * c.y;
            return true;
        }

        /// <summary>Limites transversais (|x|) e longitudinais (z) das zonas elevadas do palco
        /// fora da faixa central.</summary>
        public void Limites(float meio, out float meiaLargura, out float zMin, out float zMax)
        {
            // Starts from meio. Points raised more than 5 cm with |x| beyond meio widen the
            // half-width to the farthest |x| and extend the z range. If no point qualifies, zMin
            // stays float.MaxValue and zMax float.MinValue.
            meiaLargura = meio;
            zMin = float.MaxValue; zMax = float.MinValue;
            for (int iz = 0; iz < nz; iz++)
                for (int ix = 0; ix < nx; ix++)
                {
                    float hh = h[iz * nx + ix];
                    if (float.IsNaN(hh) || hh - Chao <= 0.05f) continue;
                    float px = x0 + ix * Passo, pz = z0 + iz * Passo;
                    if (Math.Abs(px) <= meio) continue;
                    meiaLargura = Math.Max(meiaLargura, Math.Abs(px));
                    zMin = Math.Min(zMin, pz); zMax = Math.Max(zMax, pz);
                }
        }

        /// <summary>Altura pelo canto mais baixo das células que cobrem o ponto.</summary>
        public float AlturaDentro(float x, float z)
        {
            // Takes the cell whose lower corner is at or before the point, then the lowest of its
            // four corners, counting empty ones as Chao. Points near any surface edge, and in the
            // last row or column, therefore read as floor.
            int ix = (int)Math.Floor((x - x0) / Passo);
            int iz = (int)Math.Floor((z - z0) / Passo);
            if (ix < 0 || iz < 0 || ix + 1 >= nx || iz + 1 >= nz) return Chao;
            float m = float.MaxValue;
            for (int kz = iz; kz <= iz + 1; kz++)
                for (int kx = ix; kx <= ix + 1; kx++)
                {
                    float v = h[kz * nx + kx];
                    m = Math.Min(m, float.IsNaN(v) ? Chao : v);
                }
            return Math.Max(m, Chao);
        }

        /// <summary>Verdadeiro se a posição cai dentro da área de piso (sem gravar nada).</summary>
        public bool TemPiso(float x, float z)
        {
            // Snaps to the nearest grid point; Math.Round sends exact midpoints to the even index.
            int ix = (int)Math.Round((x - x0) / Passo);
            int iz = (int)Math.Round((z - z0) / Passo);
            return ix >= 0 && iz >= 0 && ix < nx && iz < nz && !float.IsNaN(h[iz * nx + ix]);
        }

        /// <summary>
        /// Height of the nearest grid point from the kept surfaces, without the slope and never
        /// below Chao.
        /// </summary>
        public float Altura(float x, float z)
        {
            int ix = (int)Math.Round((x - x0) / Passo);
            int iz = (int)Math.Round((z - z0) / Passo);
            if (ix < 0 || iz < 0 || ix >= nx || iz >= nz) return Chao;
            float v = h[iz * nx + ix];
            return float.IsNaN(v) ? Chao : Math.Max(v, Chao);
        }
    }
}
